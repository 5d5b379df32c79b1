/*
 * Answers dose-statistics queries on a plan's DVHs and builds cumulative DVHs.
 * CalculateDVHCumulative samples random ROI points, gets their doses from the plan service, bins
 * them with the histogram algorithm and stores the cumulative counts and a dose-coverage flag on
 * the DVH. The Generate methods turn those counts into (dose, volume) points, and the volume
 * helpers convert between percent and absolute using the ROI volume from the structure set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Spatial.Euclidean;

namespace BL
{
    public class DoseStatisticsBL : IDoseStatisticsBL
    {
        public DoseStatisticsBL(IStructuresetDBL _structure_set_bl, IPlanDBL _plan_bl, IHistogram _histogram_algorithm)
        {
            StructureSetBL = _structure_set_bl;
            PlanBL = _plan_bl;
            HistogramAlgorithm = _histogram_algorithm;
        }
        public IEnumerable<DM.IROI> GetRoisNotCoveredByDose(DM.IPlan _plan)
        {
            // Null, not an empty sequence, when the plan or its DVH list is null or empty;
            // otherwise the filter runs lazily on enumeration.
            if (_plan?.DVHs?.Any() == true)
            {
                return _plan.DVHs.Where(dvh => !dvh.RoiCoveredByDose && dvh.CalculationState == DM.DVH_CALCULATION_STATE.SUCCESS).Select(dvh => dvh.Roi);
            }
            return null;
        }
        public bool AnyDvhAvailable(DM.IPlan _plan)
        {
            bool? any_available = _plan?.DVHs?.Any();
            if (any_available == null)
                return false;
            else
                return any_available.Value;
        }
        public bool AllDvhAreCalculated(DM.IPlan _plan)
        {
            // _plan and its DVH list must be non-null here; FAILURE counts as calculated, and an
            // empty list gives false.
            if (_plan.DVHs.Any())
                return !_plan.DVHs.Where(dvh => dvh.CalculationState == DM.DVH_CALCULATION_STATE.NOT_EXIST || dvh.CalculationState == DM.DVH_CALCULATION_STATE.CALCULATING).Any();
            else
                return false;
        }
        public bool IsWholeRoiCoveredByDose(DM.IROI _roi, DM.IPlan _plan, IRoiCalculationServices _roi_services)
        {
            if (_roi == null)
                return false;
            IList<Point3D> corners = null;
            // The corner test is a shortcut: corners all inside the dose volume mean covered;
            // otherwise every contour is checked, and a failed corner lookup gives false.
            if (_roi_services.GetCorners(out corners))
            {
                if (PlanBL.ArePositionsInDoseVolume(corners, _plan))
                    return true;
                else if (!_roi.ContoursInitialized)
                    return false;
                else
                {
                    // Coverage is true only when every contour lies fully in the dose volume.
                    foreach (var contour in _roi.ContoursList)
                    {
                        if (!PlanBL.ArePositionsInDoseVolume(contour.Points, _plan))
                            return false;
                    }
                    return true;
                }
            }

            return false;
        }
        public bool CalculateDVHCumulative(DM.IDVH _dvh, DM.IPlan _plan, HistogamSettings _settings)
        {
            var roi = _dvh.Roi;
            var reconstruction = GetRoiCalculationServices(roi);

            if (!reconstruction.ReconstructionAvailable)
                return false;
            if (!PlanBL.AreNeededDosesInitialized(_plan))
                return false;

            // Returning false above leaves the DVH unchanged; from here the settings are written
            // onto it even if sampling then fails.
            _dvh.BinsCount = _settings.BinsCount;
            _dvh.BinSize = _settings.BinSize;
            _dvh.SamplesCount = _settings.SamplesCount;
            _dvh.LowerBound = _settings.LowerBound;
            _dvh.DoseUnits = PlanBL.GetPlanDoseUnits(_plan);

            var roi_points = reconstruction?.GetRandomROIPoints(_dvh.SamplesCount);
            if (roi_points == null)
                return false;

            var sample = PlanBL?.GetDoseValues3Linear(roi_points, _plan);
            if (!sample.Any())
                return false;

            var histogram = HistogramAlgorithm.Calculate(sample, _dvh.BinsCount, _dvh.BinSize, _dvh.LowerBound);
            // SamplesCount becomes the number of dose values actually returned, so Cumulate
            // reaches exactly zero and normalization divides by the same total; 980 values from
            // 1000 requested points make 980 the total.
            _dvh.SamplesCount = (uint)sample.Count();

            _dvh.CumulativeHistogram = HistogramAlgorithm.Cumulate(histogram.Values, _dvh.SamplesCount);
            _dvh.RoiCoveredByDose = IsWholeRoiCoveredByDose(roi, _plan, reconstruction);

            return true;
        }

        public double? GetAbsoluteVolume(double _relative, DM.IROI _roi)
        {
            double? ret = null;
            double? volume = StructureSetBL.GetVolume(_roi);
            if (volume.HasValue)
            {
                // Percent to absolute: 25 of a 40 volume gives 10; an unknown volume gives null.
                double percentage = _relative * 0.01;
                ret = percentage * volume;
            }
            return ret;
        }

        public double? GetRelativeValue(double _absolute, DM.IROI _roi)
        {
            double? ret = null;
            double? volume = StructureSetBL.GetVolume(_roi);
            if (volume.HasValue)
            {
                // Absolute to percent: 10 of a 40 volume gives 25; a zero volume gives infinity,
                // or NaN when _absolute is also zero.
                double percentage = 100 * _absolute;
                ret = percentage / volume;
            }
            return ret;
        }

        public double? CalculateSignificantMaxDose(IEnumerable<Point2D> _data)
        {
            double? ret = null;
            if (_data != null && _data.Any())
            {
                // The first point with volume at most 1 sets the result; when none matches,
                // FirstOrDefault returns the (0,0) default and the largest dose is used instead.
                // For (0,100), (10,50), (20,0.8), (30,0) the result is 20.
                var significant_data = _data.FirstOrDefault((v) => v.Y <= 1);
                if(significant_data == default(Point2D))
                {
                    ret = _data.Max((v) => v.X);
                }
                else
                    ret = significant_data.X;
            }

            return ret;
        }

        public IEnumerable<Point2D> GenerateRelativeHistorgamPoints(DM.IDVH _dvh)
        {
            if (_dvh ==null)
            {
                // A null DVH gives null, while a DVH lacking a cumulative histogram gives an empty
                // sequence.
                return null;
            }
            return GenerateNormalizedHistorgamPoints(_dvh, 100);
        }

        public IEnumerable<Point2D> GenerateAbsoluteHistorgamPoints(DM.IDVH _dvh)
        {
            if (_dvh == null)
                return null;
            double? volume = StructureSetBL.GetVolume(_dvh.Roi);
            if (!volume.HasValue)
                return null;
            return GenerateNormalizedHistorgamPoints(_dvh, volume.Value);
        }

        private IStructuresetDBL StructureSetBL { get; set; }
        private IPlanDBL PlanBL { get; set; }
        private IHistogram HistogramAlgorithm { get; set; }

        private IRoiCalculationServices GetRoiCalculationServices(DM.IROI _roi)
        {
            // Null when the structure set service or its calculation manager is null.
            return StructureSetBL?.RoiCalculationManager?.GetRoiCalculationServices(_roi);
        }

        private IEnumerable<Point2D> GenerateNormalizedHistorgamPoints(DM.IDVH _dvh, double _scale =1)
        {
            if (_dvh.CumulativeHistogram == null)
                yield break;

            int bin_position = 0;
            foreach (var value in _dvh.CumulativeHistogram)
            {
                int cumulative = (int)value;
                // Each point is placed at the upper edge of its bin: with a bin size of 0.1 the
                // third value sits at dose 0.2. The below-range bin at index -1 is the first
                // value (at dose 0), so these doses do not add the lower bound.
                double dose = bin_position++ * _dvh.BinSize;
                // Remaining count over the sample total, times the scale: 500 of 1000 at scale 100
                // gives 50 percent, and with an ROI volume of 40 as scale gives 20.
                double relative_volume = _scale* ((double)cumulative / (double)_dvh.SamplesCount);

                yield return new Point2D(dose, relative_volume);
            }
        }


    }
}
