using BL;
using DM;
using Isolines.Algo;
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Usuals;
namespace BL
{
    /// <summary>
    /// Represents business logic for managing and operating on <see cref="DM.IPlan"/> instances.
    /// </summary>
    public class PlanDBL : IPlanDBL, IIsolineBL
    {
        /// <summary>
        /// Data updated event.
        /// </summary>
        public event EventHandler<PlanDataUpdatedEventArgs>  DataUpdated;
        /// <summary>
        /// Dose initialized event.
        /// </summary>
        public event EventHandler<PlanDataUpdatedEventArgs> DoseInitialized;
        /// <summary>
        /// Initializes a new instance of the <see cref='PlanDBL'/> class.
        /// </summary>
        /// <param name="_doseDBL">Provides business logic for managing and operating on <see cref="DM.IDose"/> instances.</param>
        /// <param name="_class_factoryBL">Defines an interface for creating business logic objects.</param>
        public PlanDBL(IDoseDBL _doseDBL, IBLClassFactory _class_factoryBL)
        {
            DoseDBL = _doseDBL;
            DoseDBL.DoseLoaded += DoseDBL_DoseLoaded;
            ClassFactoryBL = _class_factoryBL;
        }
        /// <summary>
        /// Determines whether active dose initializations for the specified <see cref='DM.IPlan'/> have calculated all beam doses.
        /// </summary>
        /// <param name="_plan">The <see cref="DM.IPlan"/> whose data the beam doses should be calculated from.</param>
        /// <returns><c>true</c> if the beam doses were calculated; otherwise, <c>false</c>. This is also <c>false</c> for plans with beams with no doses.</returns>
        public bool HasDoseFromBeamDoses(IPlan _plan)
        {
            if (_plan == null)
            {
                return false;
            }
            // Starts as false for a plan with no beams, so a beamless plan never reports beam
            // doses.
            bool has_dose_from_beam_doses = _plan.NumberOfBeams > 0;
            for (int i = 0; i < _plan.NumberOfBeams; i++)
            {
                var beam = _plan.GetBeam(i);
                bool beam_dose_calculated = false;
                // A beam counts as calculated once it yields at least one usable dose, so the loop
                // stops at the first one found.
                foreach (var dose in GetUsableDoses(beam.Doses as ICollection<IDose>))
                {
                    beam_dose_calculated = true;
                    break;
                }
                if (!beam_dose_calculated)
                {
                    // One beam without a usable dose makes the whole plan false, and the remaining
                    // beams are skipped.
                    has_dose_from_beam_doses = false;
                    break;
                }
            }
            return has_dose_from_beam_doses;
        }
        /// <summary>
        /// Determines whether the specified plan has a plan dose.
        /// </summary>
        /// <param name="_plan">The <see cref="DM.IPlan"/> to check.</param>
        /// <returns><c>true</c> if the specified plan has plan dose; otherwise, <c>false</c>.</returns>
        public bool HasDoseFromPlanDose(IPlan _plan)
        {
            if (_plan == null)
            {
                return false;
            }
            // Only doses with at least one frame and more than one row and column are considered,
            // so an empty or one-pixel-wide plan dose does not count.
            var doses = GetUsableDoses(_plan.Doses as ICollection<IDose>);
            foreach (var dose in doses)
            {
                if (dose.DoseSummationType == SummationType.PLAN)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Determines whether dose volume histogram is available for the plan.
        /// </summary>
        /// <param name="_plan">The <see cref="DM.IPlan"/>.</param>
        /// <returns>True if a DVH is available; false otherwise.</returns>
        public bool IsDvhAvailable(IPlan _plan)
        {
            // Needs both some dose source and at least one ROI. A missing plan, structure set or
            // ROI list counts as no ROIs.
            return (HasDoseFromPlanDose(_plan) || HasDoseFromBeamDoses(_plan))
               && (_plan?.StructureSet?.ROIs?.Any() ?? false);
        }
        /// <summary>
        /// Evaluates the state of availability of data for a given plan.
        /// </summary>
        /// <param name="_plan">The <see cref="DM.IPlan"/> that has to be checked for availability.</param>
        /// <returns>
        /// <see cref="CanOpenPlanState_BL.PLAN_NOT_AVAILABLE"/> if plan has incomplete state. 
        /// <see cref="CanOpenPlanState_BL.PLAN_MISSING_STRUCTURESET"/> if plan has missing structure-set or incomplete state.
        /// <see cref="CanOpenPlanState_BL.PLAN_MISSING_IMAGES"/> if plan has no images in completed state. 
        /// <see cref="CanOpenPlanState_BL.PLAN_TO_OPEN"/> if all above conditions are not met.
        /// </returns>
        public CanOpenPlanState_BL EvaluateCanOpenPlanState(IPlan _plan)
        {

            if (_plan == null)
            {
                return CanOpenPlanState_BL.PLAN_NOT_AVAILABLE;
            }
            // plan state should be complete
            if (_plan.CompletenessStateInterface.CompletenessState != CompletenessStateType.COMPLETE)
            {
                return CanOpenPlanState_BL.PLAN_NOT_AVAILABLE;
            }
            // structure set should be complete
            var structure_set_completeness = _plan?.StructureSet?.CompletenessStateInterface;
            if ( structure_set_completeness == null ||
                 structure_set_completeness.CompletenessState != CompletenessStateType.COMPLETE)
            {
                return CanOpenPlanState_BL.PLAN_MISSING_STRUCTURESET;
            }
            // referenced images
            var referenced_images_states = EvaluateReferencedImagesStates(_plan);
            if (referenced_images_states == ReferencedImagesState.ALL_REFERENCED_IMAGES_LOADED
                | referenced_images_states == ReferencedImagesState.NOT_ALL_REFERENCED_IMAGES_LOADED)
            {
                return CanOpenPlanState_BL.PLAN_TO_OPEN;
            }
            return CanOpenPlanState_BL.PLAN_MISSING_IMAGES;
        }
        /// <summary>
        /// Eveluates the state of availability of referenced images of the specified plan.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <returns>
        /// <see cref="ReferencedImagesState.ALL_REFERENCED_IMAGES_LOADED"/> if all referenced images are available;
        /// <see cref="ReferencedImagesState.ANY_REFERENCED_IMAGE_LOADED"/> if any referenced image is available;
        /// <see cref="ReferencedImagesState.NOT_ALL_REFERENCED_IMAGES_LOADED"/> if not all referenced images are available;
        /// <see cref="ReferencedImagesState.NOT_REFERENCED_IMAGES"/> if there are no referenced images;
        /// </returns>
        public ReferencedImagesState EvaluateReferencedImagesStates(IPlan _plan)
        {
            var structure_set_dm = _plan?.StructureSet;
            // A missing structure set and an empty reference list give the same result.
            if ( structure_set_dm == null || structure_set_dm.ReferencedContourImages.Count == 0 )
            {
                return ReferencedImagesState.NOT_REFERENCED_IMAGES;
            }
            var completed_referenced_count = 0;
            foreach ( var image in from x in structure_set_dm.ReferencedContourImages select x.Item2)
            {
                if (image?.CompletenessStateInterface.CompletenessState == CompletenessStateType.COMPLETE )
                {
                    completed_referenced_count++;
                    continue;
                }
            }
            // All referenced images complete. This is tested first, so a list where every image is
            // complete never reaches the zero-count test.
            if (structure_set_dm.ReferencedContourImages.Count == completed_referenced_count)
            {
                return ReferencedImagesState.ALL_REFERENCED_IMAGES_LOADED;
            }
            // Reached only when at least one image is incomplete. Zero completed images returns
            // this value.
            if (completed_referenced_count == 0)
            {
                return ReferencedImagesState.ANY_REFERENCED_IMAGE_LOADED;
            }
            return ReferencedImagesState.NOT_ALL_REFERENCED_IMAGES_LOADED;
        }
        /// <summary>
        /// Gets the series to which the structure-set of the specified plan is referenced to.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <returns>The referenced series of <see cref="DM.IStructureSet"/> or <c>null</c> if there is no referenced series in relation to
        /// the specified plan.</returns>
        public ISeries GetReferencedSeries(IPlan _plan)
        {
            if (_plan == null || _plan.StructureSet == null)
            {
                return null;
            }
            ISeries referenced_series = null;
            // Series listed directly on the structure set take priority. The first one that passes
            // ValidateSeries wins.
            foreach (var series in _plan.StructureSet.ReferencedSeries)
            {
                if (ValidateSeries(_plan, series))
                {
                    referenced_series = series;
                    break;
                }
            }
            // Falls back to the series of the referenced contour images, in list order, only when
            // no direct series qualified.
            if (referenced_series == null && _plan.StructureSet.ReferencedContourImages.Any())
            {
                foreach (var series in from image in _plan.StructureSet.ReferencedContourImages select image.Item2?.Series)
                {
                    if (ValidateSeries(_plan, series))
                    {
                        referenced_series = series;
                        break;
                    }
                }
            }
            return referenced_series;
        }
        /// <summary>
        /// Gets all plan doses.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <returns>The collection of doses. <c>null</c> if given <see cref="DM.IPlan"/> has either no beams or the concrete beam has no plan doses.
        /// </returns>
        public ICollection<IDose> GetPlanDoses(IPlan _plan)
        {
            if ( _plan == null || DoseDBL == null )
            {
                return null;
            }
            List<IDose> plan_doses = new List<IDose>();
            IEnumerable<IBeam> beams = _plan.Beams?.Values;
            // At least one beam is required because the first beam's doses serve as templates for
            // the match.
            if (beams == null || beams.Count() == 0) // we need at least one beam
            {
                return null;
            }
            // Each BEAM-type dose of the first beam is tried as a template. For every beam, the
            // first dose with equal geometry, summation type and units is taken. The set is
            // returned only if every beam contributed one dose. For example, with 3 beams, 3
            // matches are returned and 2 are discarded.
            foreach (var dose in beams.ElementAt(0).Doses)
            {
                if (dose.DoseSummationType == SummationType.BEAM)
                {
                    // The first beam is also visited here, so its template matches itself and
                    // contributes to the count.
                    foreach (var beam in beams)
                    {
                        foreach (var dose_of_beam in beam.Doses)
                        {
                            if (DoseDBL.EqualGeometry(dose_of_beam, dose) &&
                                dose.DoseSummationType == dose_of_beam.DoseSummationType &&
                                dose.Units == dose_of_beam.Units)
                            {
                                plan_doses.Add(dose_of_beam);
                                break;
                            }
                        }
                    }
                    if (plan_doses.Count == beams.Count() )
                    {
                        return plan_doses;
                    }
                    // Partial matches from a failed template are dropped before the next template
                    // is tried.
                    plan_doses.Clear();
                }
            }
            return null;
        }
        /// <summary>
        /// Gets the plan dose units.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <returns>The <see cref="DM.DoseUnits"/>.</returns>
        public DoseUnits GetPlanDoseUnits(IPlan _plan)
        {
            if (_plan == null)
            {
                return DoseUnits.NONE;
            }
            // A PLAN-type dose takes precedence over the matched beam doses, so its units win.
            IDose plan_dose = GetPlanDose(_plan);
            if (plan_dose != null)
            {
                return plan_dose.Units;
            }
            ICollection<IDose> plan_doses = GetPlanDoses(_plan);
            if (plan_doses == null)
            {
                return DoseUnits.NONE;
            }
            if (plan_doses.Count() > 0)
            {
                return plan_doses.ElementAt(0).Units;
            }
            return DoseUnits.NONE;
        }
        /// <summary>
        /// Gets the plan dose.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <returns>The plan dose. <c>null</c> if the dose is not found or if the specified plan is <c>null</c>.</returns>
        public IDose GetPlanDose(IPlan _plan)
        {
            if (_plan == null)
            {
                return null;
            }
            // Returns the first PLAN-type dose in collection order, whatever its completeness or
            // size.
            foreach (var dose in _plan.Doses)
            {
                if (dose.DoseSummationType == SummationType.PLAN)
                {
                    return dose;
                }
            }
            return null;
        }
        /// <summary>
        /// Gets the dose volume cube for the plan.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <returns>
        /// The dose volume cube or <c>null</c> if the specified plan is <c>null</c>.
        /// </returns>
        public IVolumeCube GetPlanDoseVolumeCube(IPlan _plan)
        {
            if (_plan == null || DoseDBL == null)
            {
                return null;
            }
            IVolumeCube plan_dose_volume_cube = null;
            // Cube resolution is cached per plan. Only non-null cubes are stored, so a plan
            // without dose is re-evaluated on every call.
            if (!mPlanDoseVolumeCubes.TryGetValue(_plan, out plan_dose_volume_cube))
            {
                IDose dose_from_plan = GetPlanDose(_plan);
                if (dose_from_plan != null)
                {
                    // A plan dose is used as-is. Otherwise the matched per-beam doses are summed
                    // into one cube.
                    plan_dose_volume_cube = DoseDBL.GetVolumeCube(dose_from_plan);
                }
                else
                {
                    plan_dose_volume_cube = GetSummedDoseVolumeCube(GetPlanDoses(_plan));
                }
                if (plan_dose_volume_cube != null)
                {
                    mPlanDoseVolumeCubes.Add(_plan, plan_dose_volume_cube);
                    // The subscription lets later data changes in the cube be re-raised as
                    // DataUpdated for the owning plan.
                    plan_dose_volume_cube.DataUpdated += VolumeCube_DataUpdated;
                }
            }
            return plan_dose_volume_cube;
        }
        /// <summary>
        /// Gets the dose image for the specified plan, if there is no dose available then <c>null</c> will be returned.
        /// </summary>
        /// <param name="_3D_to_pixel">The coordinate system of target image.</param>
        /// <param name="_for">The frame of reference of target image.</param>
        /// <param name="_width">The width of target image.</param>
        /// <param name="_height">The height of target image.</param>
        /// <param name="_plan">The plan.</param>
        /// <remarks>Should not be used for drawing because of performance reasons. Could cause crash in distant future.</remarks>
        public ImageSource GetPlanDoseImage(CoordinateSystem _3D_to_pixel,
                                             IFrameOfReference _for,
                                             double _width,
                                             double _height,
                                             IPlan _plan)
        {
            // A zero width or height would give an empty image, so it returns null before the cube
            // is built or cached.
            if (_3D_to_pixel == null ||
                _plan == null ||
                _width == 0 || _height == 0)
            {
                return null;
            }
            var pdvc = GetPlanDoseVolumeCube(_plan);
            if (pdvc == null)
            {
                return null;
            }
            // The image is produced only when the target frame of reference is the very one the
            // dose cube uses. Positions are never converted between frames here.
            if (_for != pdvc.FOR)
            {
                return null;
            }
            // A new palette is created per call with JET_TRANSPARENT, so callers cannot change the
            // dose colouring through this method.
            IColorPallete color_pallete = new ColorPalleteDose();
            color_pallete.ColorPallete = ColorPalette.JET_TRANSPARENT;
            return pdvc.GetImageSource(_3D_to_pixel, _width, _height, color_pallete);
        }
        /// <summary>
        /// Gets the dose image for the specified plan asynchronously.
        /// </summary>
        /// <param name="_3D_to_pixel">The coordinate system of target image.</param>
        /// <param name="_for">The frame of reference of target image.</param>
        /// <param name="_width">The with of target image.</param>
        /// <param name="_height">The height of target image.</param>
        /// <param name="_plan">The plan.</param>
        /// <param name="_try_again">
        /// If <c>true</c> then the data preparation task is
        /// restarted. This is useful in cases when current task continues but with partial results. Another task is
        /// started in this case and data is provided when it is completed, but the next task is never restarted.
        /// </param>
        /// <returns>The dose image or <c>null</c> if there is no dose or the <see cref="DM.IFrameOfReference"/> does not match.</returns>
        public async Task<ImageSource> GetPlanDoseImageAsync(CoordinateSystem _3D_to_pixel,
                                        IFrameOfReference _for,
                                        double _width,
                                        double _height,
                                        IPlan _plan,
                                        bool _try_again)
        {
            if ( _3D_to_pixel == null ||
                 _plan == null ||
                 _width == 0 || _height == 0)
            {
                return null;
            }
            var pdvc = GetPlanDoseVolumeCube(_plan);
            if ( pdvc == null )
            {
                return null;
            }
            if (_for != pdvc.FOR)
            {
                return null;
            }
            IColorPallete color_pallete = new ColorPalleteDose();
            color_pallete.ColorPallete = ColorPalette.JET_TRANSPARENT;
            // _try_again is passed through to the cube, which decides whether its data preparation
            // task is restarted.
            return await pdvc.GetImageSourceAsync(_3D_to_pixel, _width, _height, color_pallete, _try_again);
        }
        /// <summary>
        /// Gets the distance to the closest frame.
        /// </summary>
        /// <param name="_3D_to_pixel">The pixel coordinate system.</param>
        /// <param name="_for">The frame of reference.</param>
        /// <param name="_plan">The plan.</param>
        public double? GetDistanceToClosestFrame(CoordinateSystem _3D_to_pixel, IFrameOfReference _for, IPlan _plan)
        {
            if (_3D_to_pixel == null || _plan == null)
            {
                return null;
            }
            var pdvc = GetPlanDoseVolumeCube(_plan);
            if (pdvc == null)
            {
                return null;
            }
            if (_for != pdvc.FOR)
            {
                return null;
            }
            return pdvc.GetDistanceToClosestFrame(_3D_to_pixel);
        }
        /// <summary>
        /// Gets the plan dose value at <see cref="MathNet.Spatial.Euclidean.Point3D"/>.
        /// </summary>
        /// <param name="_position3D">The position3 d.</param>
        /// <param name="_for">The frame of reference.</param>
        /// <param name="_plan">The plan.</param>
        public double? GetPlanDoseValue(Point3D _position3D, IFrameOfReference _for, IPlan _plan)
        {
            // A null plan is handled by GetPlanDoseVolumeCube returning null.
            var pvdc = GetPlanDoseVolumeCube(_plan);
            if (pvdc == null)
            {
                return null;
            }
            if (pvdc.FOR != _for)
            {
                return null;
            }
            return pvdc.GetValue(_position3D);
        }
        /// <summary>
        /// Determines whether all needed doses for the specified plan have initialized there volume cubes.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <returns>
        ///   <c>true</c> if all doses needed for the specified plan have been initialized; otherwise, <c>false</c>.
        /// </returns>
        public bool AreNeededDosesInitialized(IPlan _plan)
        {
            // No needed doses, meaning no plan dose and no complete beam match, counts as not
            // initialized rather than trivially done.
            var doses = GetDosesNeededForPlan(_plan);
            if (doses == null)
            {
                return false;
            }
            return !AnyUnitializedDose(doses);
        }
        /// <summary>
        /// Gets the dose values on the specified 3D positions.
        /// </summary>
        /// <param name="_positions">The positions3 D.</param>
        /// <param name="_plan">The plan.</param>
        /// <remarks>The position in three dimensional space is not transformed via <see cref="DM.IFrameOfReference"/> 
        /// to the patient space from the space of plan dose frame of reference.</remarks>
        public IEnumerable<double> GetDoseValues3Linear(IEnumerable<Point3D> _positions, IPlan _plan)
        {
            var cube = GetPlanDoseVolumeCube(_plan);
            if (cube == null)
            {
                yield break;
            }
            // Positions where the cube returns no value are skipped. The output can be shorter
            // than the input, and its indices need not line up with _positions.
            foreach (var position in _positions)
            {
                double? dose = cube.GetValue3Linear(position);
                if (dose.HasValue)
                {
                    yield return dose.Value;
                }
            }
        }
        /// <summary>
        /// Determines whether any of the specified positions are in the volume of the plan dose volume cube.
        /// </summary>
        /// <param name="_positions">The position in three dimensional space is not transformed via <see cref="DM.IFrameOfReference"/> 
        /// to the patient space from the space of plan dose frame of reference</param>
        /// <param name="_plan">The plan.</param>
        public bool ArePositionsInDoseVolume(IEnumerable<Point3D> _positions, IPlan _plan)
        {
            var cube = GetPlanDoseVolumeCube(_plan);
            if (cube == null)
            {
                return false;
            }
            // Every position must lie inside the cube. One outside returns false. An empty
            // sequence returns true when a cube exists.
            foreach (var position in _positions)
            {
                if (!cube.IsInVolume(position))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Gets the isobars in patient cs based on current dose, dose image coordinate system, frame of reference and list of iso bars.
        /// </summary>
        /// <param name="_3D_to_pixel">The 3D to pixel.</param>
        /// <param name="_iso_bars">The iso bars.</param>
        public Isobar[] GetIsobarsInPatientCS(IPlan _plan, CoordinateSystem _3D_to_pixel, IFrameOfReference _for, IEnumerable<double> _iso_bars)
        {
            // The plan dose is sampled on the slice given by _3D_to_pixel and then contoured.
            var dose_data_attr = GetDoseData(_plan, _for, _3D_to_pixel);
            return GetIsobarsInPatientCS(dose_data_attr, _iso_bars);
        }
        /// <summary>
        /// Gets the isobars in patient cs asynchronously based on current dose, dose image coordinate system, frame of reference and list of iso bars.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <param name="_3D_to_pixel">The coordinate system of the target image.</param>
        /// <param name="_for">The frame of reference of the target image.</param>
        /// <param name="_iso_bars">The isobars.</param>
        /// <param name="_try_again">
        /// If <c>true</c> then the data preparation task is
        /// restarted. This is useful in cases when current task continues but with partial results. Another task is
        /// started in this case and data is provided when it is completed, but the next task is never restarted.
        /// </param>
        public async Task<Isobar[]> GetIsobarsInPatientCSAsync(IPlan _plan, CoordinateSystem _3D_to_pixel, IFrameOfReference _for, IEnumerable<double> _iso_bars, bool _try_again)
        {
            // Same as the synchronous overload, except that the raw slice data is awaited.
            var dose_data_attr = await GetDoseDataAsync(_plan, _for, _3D_to_pixel, _try_again);
            return GetIsobarsInPatientCS(dose_data_attr, _iso_bars);
        }
        /// <summary>
        /// Transforms the isobars for the specified DICOM coordinate system.
        /// </summary>
        /// <param name="_3D_to_pixel">The coordinate system to which the isobars have to be transformed.</param>
        /// <param name="_isobars_in_patient_cs">The isobars in patient coordinate system.</param>
        public PointCollection[] TransformIsobars(CoordinateSystem _3D_to_pixel, IEnumerable<Isobar> _isobars_in_patient_cs)
        {
            // A null or empty isobar set, or a missing coordinate system, gives null rather than
            // an empty array.
            if (_isobars_in_patient_cs == null ||
                _isobars_in_patient_cs.Count() == 0 ||
                (_3D_to_pixel == null))
            {
                return null;
            }
            PointCollection[] isobars = new PointCollection[_isobars_in_patient_cs.Count()];
            int index = 0;
            foreach (var isobar in _isobars_in_patient_cs)
            {
                PointCollection points = new PointCollection(isobar.Points.Count());
                foreach (var point in isobar.Points)
                {
                    // Isobar points are 2D, so z is set to 0 before the 3D transform, and the
                    // transformed z is dropped.
                    Point3D p = new Point3D(point.Location.X, point.Location.Y, 0);
                    Point3D transformed = _3D_to_pixel.Transform(p);
                    System.Windows.Point transformed_point = new System.Windows.Point(transformed.X, transformed.Y);
                    points.Add(transformed_point);
                }
                isobars[index] = points;
                index++;
            }
            return isobars;
        }
        /// <summary>
        /// Sets the isoline value.
        /// </summary>
        /// <param name="_value">The value.</param>
        /// <param name="_isoline_dm">The isoline dm.</param>
        /// <param name="_isoline_setup_dm">The isolines setup DM.</param>
        public bool SetIsolineValue(double? _value, IIsolineDM _isoline_dm, IIsolineSetupDM _isoline_setup_dm)
        {
            if (_isoline_dm == null || _isoline_setup_dm == null)
            {
                return false;
            }
            // A null value stays null. Otherwise it is rounded to two decimals before comparing
            // and storing.
            double? isoline_rounded_value = null;
            if (_value.HasValue)
            {
                isoline_rounded_value = RoundIsolineValue(_value.Value);
            }
            // If another isoline already has the same rounded value, the edited isoline is removed
            // instead of creating a duplicate. Two null values also match. The method still
            // returns true.
            if (ContainsRoundedIsolineValue(_isoline_setup_dm, isoline_rounded_value, _isoline_dm))
            {
                _isoline_setup_dm.RemoveIsoline(_isoline_dm);
            }
            else
            {
                _isoline_dm.Value = isoline_rounded_value;
            }
            return true;
        }
        /// <summary>
        /// Gets the color for the specified dose using standard color palette.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <param name="_dose_value">The dose value.</param>
        /// <param name="_color_palette">The color palette.</param>
        /// <remarks>White color is returned in case of any error.</remarks>
        public System.Drawing.Color? GetColor(IPlan _plan, double _dose_value, ColorPalette _color_palette)
        {
            var dose_vc = GetPlanDoseVolumeCube(_plan);
            System.Drawing.Color result_color = System.Drawing.Color.White;
            if (dose_vc != null)
            {
                // The range is computed lazily, only when either bound is missing. If it cannot be
                // computed, white is returned.
                if (!dose_vc.MinValue.HasValue || !dose_vc.MaxValue.HasValue)
                {
                    if (!dose_vc.UpdateMinMaxRange())
                    {
                        return result_color;
                    }
                }
                // The colour is placed on the palette between the cube's minimum and maximum dose.
                result_color = ColorTools.GetColor(_color_palette, dose_vc.MinValue.Value, dose_vc.MaxValue.Value, _dose_value);
            }
            return result_color;
        }
        /// <summary>
        /// Gets the color for the specified dose using standard color palette asynchronously.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <param name="_dose_value">The dose value.</param>
        /// <param name="_color_palette">The color palette.</param>
        public async Task<System.Drawing.Color?> GetColorAsync(IPlan _plan, double _dose_value, ColorPalette _color_palette)
        {
            var dose_vc = GetPlanDoseVolumeCube(_plan);
            // Without a dose cube the result is white, not null.
            System.Drawing.Color result_color = System.Drawing.Color.White;
            if (dose_vc != null)
            {
                if (!dose_vc.MaxValue.HasValue || !dose_vc.MinValue.HasValue)
                {
                    // The range computation runs on a task-pool thread so the awaiting caller is
                    // not blocked.
                    bool min_max_updated = await Task.Factory.StartNew(() =>
                    {
                        return dose_vc.UpdateMinMaxRange();
                    });
                    if (!min_max_updated)
                    {
                        // Unlike the synchronous overload, a failed range update gives null
                        // instead of white.
                        return null;
                    }
                }
                result_color = ColorTools.GetColor(_color_palette, dose_vc.MinValue.Value, dose_vc.MaxValue.Value, _dose_value);
            }
            return result_color; 
        }
        /// <summary>
        /// Gets the dose from the concrete plan.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <remarks>If the plan dose or summed beam is not found then the first beam dose
        /// is returned.</remarks>
        public IDose GetDoseFromPlan(IPlan _plan)
        {
            if (_plan == null)
            {
                return null;
            }
            IDose plan_dose = null;
            foreach (var dose in _plan.Doses)
            {
                // A PLAN dose must be complete. The two sum types are accepted in any completeness
                // state. The first qualifying dose in collection order wins.
                if ((dose.CompletenessStateInterface.CompletenessState == CompletenessStateType.COMPLETE && dose.DoseSummationType == SummationType.PLAN) ||
                    (dose.DoseSummationType == SummationType.PLANBEAMSSUM) || (dose.DoseSummationType == SummationType.PLANNEDTAUPASSESSUM))
                {
                    return dose;
                }
            }
            if (_plan.Beams.Count > 0)
            {
                // The beam with the lowest key counts as the first beam, whatever the insertion
                // order.
                int beam_index = _plan.Beams.Keys.Min();
                IBeam first_beam = null;
                if (_plan.Beams.TryGetValue(beam_index, out first_beam))
                {
                    // get the first complete beam dose
                    foreach (var dose in first_beam.Doses)
                    {
                        if (dose.CompletenessStateInterface.CompletenessState == CompletenessStateType.COMPLETE)
                        {
                            plan_dose = dose;
                            break;
                        }
                    }
                }
            }
            return plan_dose;
        }
        /// <summary>
        /// Clears the cache.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        public void ClearCache(IPlan _plan)
        {
            if ( _plan == null )
            {
                return;
            }
            // Removing the cached cube forces the next GetPlanDoseVolumeCube call to rebuild it.
            if (mPlanDoseVolumeCubes.ContainsKey(_plan))
            {
                mPlanDoseVolumeCubes.Remove(_plan);
            }
            // Runs after removal. It targets the doses GetDosesNeededForPlan would pick: the plan
            // dose if present, otherwise the matched beam doses.
            CancelInitialization(_plan);
        }
        private void CancelInitialization(IPlan _plan)
        {
            // Mirrors GetDosesNeededForPlan, so a plan dose stops here and its beam doses are left
            // alone.
            var dose = GetPlanDose(_plan);
            if ( dose != null )
            {
                DoseDBL.CancelInitialization(dose);
                return;
            }
            var doses = GetPlanDoses(_plan);
            if (doses == null)
            {
                return;
            }
            foreach (var pdose in doses)
            {
                DoseDBL.CancelInitialization(pdose);
            }
        }
        /// <summary>
        /// Gets the isobars in patient cs based on dose data attributes and list of iso bars.
        /// </summary>
        /// <param name="_raw_data_attributes">The raw data attributes.</param>
        /// <param name="_iso_bars">The iso bars.</param>
        private Isobar[] GetIsobarsInPatientCS(RawDataAttributes<double> _raw_data_attributes, IEnumerable<double> _iso_bars)
        {
            if (_iso_bars == null ||
                _raw_data_attributes == null)
            {
                return null;
            }
            if (_raw_data_attributes.Width == 0 ||
                _raw_data_attributes.Height == 0 ||
                _raw_data_attributes.Data == null)
            {
                return null;
            }
            // The flat buffer is row-major. Element (row i, column j) sits at i * Width + j. For
            // example, with Width 4, row 2 column 1 is index 9.
            double[][] split = new double[_raw_data_attributes.Height][];
            for (int i = 0; i < _raw_data_attributes.Height; i++)
            {
                split[i] = new double[_raw_data_attributes.Width];
                for (int j = 0; j < _raw_data_attributes.Width; j++)
                {
                    split[i][j] = _raw_data_attributes.Data[i * _raw_data_attributes.Width + j];
                }
            }
            IEnumerable<IsobarPoint>[][] hside, vside;
            // hside and vside are required by the call but are not used afterwards.
            var isobars_native = Isobar.CreateIsobars(split, out hside, out vside, _iso_bars);
            if (isobars_native == null)
            {
                return null;
            }
            var isobars = isobars_native.ToArray();
            Isobar[] isobars_3d = new Isobar[isobars.Length];
            // Zero contours give null rather than an empty array, consistent with the other early
            // returns.
            if (isobars_3d.Count() == 0)
            {
                return null;
            }
            int index = 0;
            double x_size = _raw_data_attributes.Width;
            double y_size = _raw_data_attributes.Height;
            foreach (var isobar in isobars)
            {
                List<IsobarPoint> isobar_points = new List<IsobarPoint>();
                isobars_3d[index] = new Isobar();
                foreach (var point in isobar.Points)
                {
                    // Contour locations are in grid cells with X as the row and Y as the column.
                    // They are swapped, moved half a cell (the data coordinate system starts at the
                    // corner of the first cell, not its centre) and divided by the slice size to get
                    // fractions from 0 to 1. For example, with Width 200 and Height 100, location
                    // X=49.5, Y=99.5 maps to (0.5, 0.5). The data coordinate system then turns those
                    // fractions into patient coordinates.
                    Point3D point3d = new Point3D((point.Location.Y + 0.5) / x_size, (point.Location.X + 0.5) / y_size, 0);
                    Point3D trans_point = _raw_data_attributes.CoordinateSystem.Transform(point3d);
                    IsobarPoint ip = new IsobarPoint()
                    {
                        Location = new System.Windows.Point(trans_point.X, trans_point.Y),
                        Direction = point.Direction,
                        Parent = point.Parent,
                        Value = point.Value
                    };
                    isobar_points.Add(ip);
                }
                isobars_3d[index].Points = isobar_points.ToArray();
                index++;
            }
            return isobars_3d;
        }
        /// <summary>
        /// Gets the dose data that are available for the specified plan, frame of reference and dose image coordinate system.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <param name="_for">The frame of reference of target coordinate system.</param>
        /// <param name="_cs">The coordinate system of the target image.</param>
        /// <returns>The <see cref="RawDataAttributes{T}"/> or <c>null</c> if dose is not available or if the frame of reference does not match.</returns>
        private RawDataAttributes<double> GetDoseData(IPlan _plan, IFrameOfReference _for, CoordinateSystem _cs)
        {
            int width_data = 0, height_data = 0;
            CoordinateSystem cs_data = null;
            var pdvc = GetPlanDoseVolumeCube(_plan);
            if (pdvc == null)
            {
                return null;
            }
            if (_for != pdvc.FOR)
            {
                return null;
            }
            // The cube decides the sampled slice size and its coordinate system. If it cannot,
            // there is no data to contour.
            if (!pdvc.GetRawDataPositionAndSize(_cs, out width_data, out height_data, out cs_data))
            {
                return null;
            }
            return new RawDataAttributes<double>()
            {
                CoordinateSystem = cs_data,
                Width = width_data,
                Height = height_data,
                Data = pdvc.GetData(_cs, width_data, height_data)
            };
        }
        /// <summary>
        /// Gets the dose data that are available for the specified plan and dose image coordinate system asynchronously.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <param name="_for">The frame of reference of target coordinate system.</param>
        /// <param name="_cs">The coordinate system of the target image.</param>
        /// <param name="_try_again">
        /// If <c>true</c> then the data preparation task is
        /// restarted. This is useful in cases when current task continues but with partial results. Another task is
        /// started in this case and data is provided when it is completed, but the next task is never restarted.
        /// </param>
        /// <returns>The <see cref="RawDataAttributes{T}"/> or <c>null</c> if dose is not available or if the frame of reference does not match.</returns>
        private async Task<RawDataAttributes<double>> GetDoseDataAsync(IPlan _plan, IFrameOfReference _for, CoordinateSystem _cs, bool _try_again)
        {
            var pdvc = GetPlanDoseVolumeCube(_plan);
            if (pdvc == null)
            {
                return null;
            }
            if (_for != pdvc.FOR)
            {
                return null;
            }
            int width_data = 0, height_data = 0;
            CoordinateSystem cs_data = null;
            if (!pdvc.GetRawDataPositionAndSize(_cs, out width_data, out height_data, out cs_data))
            {
                return null;
            }
            RawDataAttributes<double> raw_data_attr = new RawDataAttributes<double>()
            {
                CoordinateSystem = cs_data,
                Width = width_data,
                Height = height_data
            };
            // The size and coordinate system are fixed before the data is awaited, so the
            // dimensions cannot change while the data is being prepared.
            raw_data_attr.Data = await pdvc.GetDataAsync(_cs, width_data, height_data, _try_again);
            return raw_data_attr;
        }
        /// <summary>
        /// Determines whether the specified IsolineSetupDM contains the rounded isoline value.
        /// </summary>
        /// <param name="_isoline_setup">The isoline setup.</param>
        /// <param name="_isoline_rounded_value">The isoline rounded value.</param>
        /// <param name="_edited_isoline">The isoline being edited, which is not compared with itself.</param>
        /// <returns>
        ///   <c>true</c> if the specified IsolineSetupDM contains the rounded isoline value; otherwise, <c>false</c>.
        /// </returns>
        private bool ContainsRoundedIsolineValue(IIsolineSetupDM _isoline_setup, double? _isoline_rounded_value, IIsolineDM _edited_isoline)
        {
            return _isoline_setup.IsolinesList.Where(isoline => isoline != _edited_isoline).Where(isoline =>
            {
                // Covers two null values, and exact equality without rounding.
                if ( isoline.Value == _isoline_rounded_value)
                {
                    return true;
                }
                if ( isoline.Value.HasValue && _isoline_rounded_value.HasValue)
                {
                    // Stored values are rounded again, so an unrounded stored value such as 1.004
                    // still matches 1.0.
                    return RoundIsolineValue(isoline.Value.Value) == _isoline_rounded_value.Value;
                }
                return false;
            }).Any();
        }
        /// <summary>
        /// Handles the DoseLoaded event of the DoseDBL instance.
        /// </summary>
        /// <param name="_sender">The source of the event.</param>
        /// <param name="_e">The <see cref="DoseLoadedEventArgs"/> instance containing the event data.</param>
        private void DoseDBL_DoseLoaded(object _sender, DoseLoadedEventArgs _e)
        {
            // Only events raised by this instance's own DoseDBL are handled.
            if ( _sender != DoseDBL || _e.Dose == null )
            {
                return;
            }
            IPlan plan = _e.Dose?.GetPlan();
            if ( plan == null )
            {
                return;
            }
            IEnumerable<IDose> overall_doses = GetDosesNeededForPlan(plan);
            // Ignores loads of doses that this plan would not use, such as unmatched beam doses
            // when a plan dose exists.
            if ( overall_doses == null || !overall_doses.Contains(_e.Dose))
            {
                return;
            }
            // DoseInitialized is raised only when the load completes the last needed dose. A plan
            // with several beam doses is notified once, on the final one.
            if (!AnyUnitializedDose(overall_doses))
            {
                NotifyDoseInitialized(plan);
            }
        }
        /// <summary>
        /// Gets the doses needed for plan.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <remarks>Plan dose is only dose needed for plan, if there is no plan dose then
        /// all beam doses will be returned.</remarks>
        private IEnumerable<IDose> GetDosesNeededForPlan(IPlan _plan)
        {
            // A PLAN dose alone is enough. Otherwise all matched beam doses are needed. This may
            // be null when neither exists.
            IDose plan_dose = GetPlanDose(_plan);
            IEnumerable<IDose> overall_doses = null;
            if (plan_dose != null)
            {
                overall_doses = new List<IDose>() { plan_dose };
            }
            else
            {
                overall_doses = GetPlanDoses(_plan);
            }
            return overall_doses;
        }
        /// <summary>
        /// Determines any of the specified doses has not initialized volume cube.
        /// </summary>
        /// <param name="_doses">The doses.</param>
        /// <returns>
        ///   <c>true</c> if any of the specified doses has not initialized volume cube; otherwise, <c>false</c>.
        /// </returns>
        private bool AnyUnitializedDose(IEnumerable<IDose> _doses)
        {
            return _doses.Where(dose => !DoseDBL.IsDoseInitialized(dose)).Any();
        }
        /// <summary>
        /// Rounds the isoline value.
        /// </summary>
        /// <param name="_value">The isoline value.</param>
        private double RoundIsolineValue(double _value)
        { 
            // Two decimals, with midpoints away from zero. For example, 1.125 becomes 1.13 and
            // -1.125 becomes -1.13.
            return Math.Round(_value, 2, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Handles the DataUpdated event of the VolumeCube.
        /// </summary>
        /// <param name="_sender">The source of the event.</param>
        /// <param name="_e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void VolumeCube_DataUpdated(object _sender, EventArgs _e)
        {
            if (_sender is IVolumeCube)
            {
                // A reverse lookup by cube reference. Cubes removed by ClearCache find no plan, so
                // no event is raised for them.
                var plan = (from pair in mPlanDoseVolumeCubes
                           where pair.Value == _sender
                           select pair.Key).FirstOrDefault();
                if (plan != null)
                {
                    NotifyDoseDataUpdated(plan);
                }
            }
        }
        /// <summary>
        /// Notifies data of the specified plan is updated.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        private void NotifyDoseDataUpdated(IPlan _plan)
        {
            DataUpdated?.Invoke(this, new PlanDataUpdatedEventArgs()
                                    {
                                        Plan = _plan
                                    });
        }
        /// <summary>
        /// Notifies the dose is initialized.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        private void NotifyDoseInitialized(IPlan _plan)
        {
            DoseInitialized?.Invoke(this, new PlanDataUpdatedEventArgs()
            {
                Plan = _plan
            });
        }
        #region Fields
        private Dictionary<IPlan, IVolumeCube> mPlanDoseVolumeCubes = new Dictionary<IPlan, IVolumeCube>();
        #endregion
        #region Properties
        private IDoseDBL DoseDBL { get; }
        private IBLClassFactory ClassFactoryBL { get; }
        #endregion

        #region Private methods
        internal IEnumerable<IDose> GetUsableDoses(ICollection<IDose> _doses)
        {
            foreach (var dose in _doses)
            {
                // A dose needs at least one frame and a grid of at least 2 × 2 to count as usable.
                if ( dose.NumberOfFrames > 0 && dose.Colums > 1 && dose.Rows > 1)
                {
                    yield return dose;
                }
            }
        }
        /// <summary>
        /// Determines whether the specified Series is valid for current representation in business logic.
        /// </summary>
        /// <param name="_plan">The plan.</param>
        /// <param name="_series">The series.</param>
        /// <returns>
        ///   <c>true</c> if the specified series is valid; otherwise, <c>false</c>.
        /// </returns>
        private bool ValidateSeries(IPlan _plan, ISeries _series)
        {
            // A missing series and RT Image series are never accepted as the referenced series.
            if (_series == null || _series.Modality == "RTIMAGE")
            {
                return false;
            }
            if (_series.CompletenessStateInterface.CompletenessState != CompletenessStateType.COMPLETE)
            {
                return false;
            }
            // A complete series with no objects is still rejected.
            if (_series.ObjectsCount == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Gets the summed dose volume cube for the specified doses.
        /// </summary>
        /// <param name="_doses">The doses.</param>
        private IVolumeCube GetSummedDoseVolumeCube(IEnumerable<IDose> _doses)
        {
            if (_doses == null || _doses.Count() == 0 || DoseDBL == null)
            {
                return null;
            }
            IList<IVolumeCube> dvcs = new List<IVolumeCube>();
            foreach (var dose in _doses)
            {
                // Each beam dose's cube comes from DoseDBL. The factory combines them into one
                // summed cube.
                dvcs.Add(DoseDBL.GetVolumeCube(dose));
            }
            return ClassFactoryBL.CreateSummedVolumeCube(dvcs);
        }
        #endregion
    }
    /// <summary>
    /// Defines a <see cref="EventArgs"/> containing information about the changes
    /// of data of <see cref="DM.IPlan"/>.
    /// </summary>
    public class PlanDataUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// The <see cref="DM.IPlan"/> to which update event is provided.
        /// </summary>
        public IPlan Plan;
    }
}
