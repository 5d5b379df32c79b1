/*
 * Exercises PlanDBL on a patient that TestFiles writes and DoseTests.Load reads back. The tests
 * cover whether a plan can open and whether its images are loaded, and which dose it uses (the
 * plan dose file or the summed beam doses). They also cover point and interpolated dose lookup,
 * isodose lines mapped back to patient space, palette colours, and isoline edits. Load can delete
 * chosen files before reading, which produces the incomplete cases. The constructor creates a
 * fresh temporary folder and Dispose removes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DM;
using Isolines.Algo;
using MathNet.Spatial.Euclidean;
using Xunit;

namespace BL.Tests
{
    /// <summary>
    /// Plan state, plan dose (plan dose or summed beam doses), isodose lines and colours through PlanDBL, on files the test writes.
    /// </summary>
    public class PlanTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "plan_" + Guid.NewGuid().ToString("N"));
        private readonly BLClassFactory mFactory = new BLClassFactory();

        public PlanTests()
        {
            Directory.CreateDirectory(mFolder);
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        /// <summary>
        /// Each delegate picks one path from the written patient, and that file is deleted before
        /// loading. For example, w =&gt; w.PlanDosePath leaves a plan with only beam doses. Single
        /// throws unless exactly one plan loads.
        /// </summary>
        private (TestFiles.Patient Written, IDataModel Model, IPlan Plan, PlanDBL PlanDBL) Load(params Func<TestFiles.Patient, string>[] _delete)
        {
            TestFiles.Patient written = TestFiles.WritePatient(mFolder);
            foreach (var path in _delete)
            {
                File.Delete(path(written));
            }
            IDataModel model = DoseTests.Load(mFolder);
            return (written, model, model.GetPlans().Single(), (PlanDBL)mFactory.CreatePlanDBL(mFactory.CreateDoseDBL(mFactory), mFactory));
        }

        [Fact]
        public void PlanStates_AndReferencedSeries()
        {
            var complete = Load();
            Assert.Equal(CanOpenPlanState_BL.PLAN_TO_OPEN, complete.PlanDBL.EvaluateCanOpenPlanState(complete.Plan));
            Assert.Equal(ReferencedImagesState.ALL_REFERENCED_IMAGES_LOADED, complete.PlanDBL.EvaluateReferencedImagesStates(complete.Plan));
            Assert.Equal(complete.Written.SeriesUid, complete.PlanDBL.GetReferencedSeries(complete.Plan).UID);
            // The folder is emptied between cases so that the next Load does not read the previous
            // case's files alongside its own.
            Directory.Delete(mFolder, true);

            // Without its structure set the plan cannot open, and it has no referenced images: the
            // plan reaches its series through the structure set.
            var no_structure_set = Load(w => w.StructureSetPath);
            Assert.Equal(CanOpenPlanState_BL.PLAN_MISSING_STRUCTURESET, no_structure_set.PlanDBL.EvaluateCanOpenPlanState(no_structure_set.Plan));
            Assert.Equal(ReferencedImagesState.NOT_REFERENCED_IMAGES, no_structure_set.PlanDBL.EvaluateReferencedImagesStates(no_structure_set.Plan));
            Directory.Delete(mFolder, true);

            // With one CT slice missing, the plan still opens and its series is still found; only
            // the image state reports the gap.
            var image_missing = Load(w => w.CtPaths[1]);
            Assert.Equal(ReferencedImagesState.NOT_ALL_REFERENCED_IMAGES_LOADED, image_missing.PlanDBL.EvaluateReferencedImagesStates(image_missing.Plan));
            Assert.Equal(CanOpenPlanState_BL.PLAN_TO_OPEN, image_missing.PlanDBL.EvaluateCanOpenPlanState(image_missing.Plan));
            Assert.Equal(image_missing.Written.SeriesUid, image_missing.PlanDBL.GetReferencedSeries(image_missing.Plan).UID);
        }

        [Fact]
        public void GetReferencedSeries_SkipsAnRtImageSeries()
        {
            var study = TestFiles.NewStudy();
            string plan_uid = TestFiles.NewUid();
            var rt_image = TestFiles.WriteRtImage(mFolder, study, plan_uid, 1);
            // WriteRtImage returns only a path and an SOP UID, so the series UID is read back from
            // the written file.
            string rt_image_series = Dicom.DicomFile.Open(rt_image.Path).Dataset.GetString(Dicom.DicomTag.SeriesInstanceUID);
            var structure_set = TestFiles.WriteStructureSet(mFolder, study, rt_image_series, new[] { rt_image.Uid }, new[] { 0.0 }, new TestFiles.Roi[0]);
            TestFiles.WritePlan(mFolder, study, plan_uid, structure_set.Uid, new[] { new TestFiles.Beam(1, "AP") });
            IDataModel model = DoseTests.Load(mFolder);
            // This confirms that the structure set's only referenced series is RTIMAGE, so a null
            // result comes from skipping that series and not from a missing reference.
            Assert.Equal("RTIMAGE", Assert.Single(model.GetPlans().Single().StructureSet.ReferencedSeries).Modality);

            Assert.Null(mFactory.CreatePlanDBL(mFactory.CreateDoseDBL(mFactory), mFactory).GetReferencedSeries(model.GetPlans().Single()));
        }

        [Fact]
        public void PlanDose_UsedAsIs()
        {
            var loaded = Load();
            Assert.True(loaded.PlanDBL.HasDoseFromPlanDose(loaded.Plan));
            Assert.Equal(loaded.Written.PlanDoseUid, loaded.PlanDBL.GetPlanDose(loaded.Plan).UID);
            // Plan dose = 2 * (100*(frame+1) + 10*row + col) * 0.01 Gy, voxel (row 1, col 2) of frame 1 at (0, -3, 3).
            Assert.Equal(4.24, loaded.PlanDBL.GetPlanDoseValue(new Point3D(0, -3, 3), loaded.Plan.FOR, loaded.Plan).Value, 9);
        }

        [Fact]
        public void BeamDoses_OfEqualGeometry_AreSummed_AndDoseInitializedFires()
        {
            // Deleting the plan dose makes PlanDBL fall back to the beam doses, which come back in
            // written order and are read through a VolumeCubeSummed.
            var loaded = Load(w => w.PlanDosePath);
            var initialized = new ManualResetEventSlim();
            // The handler is attached before any dose call so that an early firing is not missed.
            // It filters on the plan because the event may also fire for other plans.
            loaded.PlanDBL.DoseInitialized += (s, e) => { if (e.Plan == loaded.Plan) initialized.Set(); };
            Assert.False(loaded.PlanDBL.HasDoseFromPlanDose(loaded.Plan));
            Assert.True(loaded.PlanDBL.HasDoseFromBeamDoses(loaded.Plan));
            Assert.Equal(loaded.Written.BeamDoseUids, loaded.PlanDBL.GetPlanDoses(loaded.Plan).Select(dose => dose.UID));
            Assert.IsType<VolumeCubeSummed>(loaded.PlanDBL.GetPlanDoseVolumeCube(loaded.Plan));
            Assert.Equal(DoseUnits.GY, loaded.PlanDBL.GetPlanDoseUnits(loaded.Plan));

            // At this point the summed beam doses must equal the plan dose value that
            // PlanDose_UsedAsIs checks.
            Assert.Equal(4.24, loaded.PlanDBL.GetPlanDoseValue(new Point3D(0, -3, 3), loaded.Plan.FOR, loaded.Plan).Value, 9);
            // Halfway between columns 2 and 3, rows 1 and 2, frames 1 and 2: 2 * (250 + 15 + 2.5) * 0.01.
            Assert.Equal(5.35, loaded.PlanDBL.GetDoseValues3Linear(new[] { new Point3D(1.5, -1.5, 4.5) }, loaded.Plan).Single(), 9);
            // One position outside the dose volume, such as (20, 0, 3), makes the whole set fail.
            Assert.True(loaded.PlanDBL.ArePositionsInDoseVolume(new[] { new Point3D(0, 0, 0), new Point3D(6, 6, 6) }, loaded.Plan));
            Assert.False(loaded.PlanDBL.ArePositionsInDoseVolume(new[] { new Point3D(0, 0, 0), new Point3D(20, 0, 3) }, loaded.Plan));

            // Initialization can finish on another thread, so the test waits on the event with a
            // 30 s limit before checking the state.
            Assert.True(initialized.Wait(TimeSpan.FromSeconds(30)));
            Assert.True(loaded.PlanDBL.AreNeededDosesInitialized(loaded.Plan));
        }

        /// <summary>Two overlapping reads of a summed slice, then the same view at another size.</summary>
        [Fact]
        public void SummedCube_OverlappingReads_AndAnotherSize_GiveTheirOwnSums()
        {
            var loaded = Load(w => w.PlanDosePath);
            IVolumeCube cube = loaded.PlanDBL.GetPlanDoseVolumeCube(loaded.Plan);
            CoordinateSystem view = DoseTests.View(3);
            // Two concurrent requests for the same slice and size must not disturb each other.
            // Later reads at 5×5 and 10×10 must each return width × height values (25 and 100).
            System.Threading.Tasks.Task.WhenAll(cube.GetDataAsync(view, 5, 5, true), cube.GetDataAsync(view, 5, 5, true)).Wait();

            Assert.Equal(25, cube.GetData(view, 5, 5).Length);
            Assert.Equal(100, cube.GetData(view, 10, 10).Length);
        }

        /// <summary>
        /// GetIsobarsInPatientCS ends in System.Windows.Point (WPF, not run here), so this follows its steps up to that point:
        /// the slice PlanDBL takes from the plan dose cube, Isobar.CreateIsobars on it, and each crossing placed in patient mm
        /// through the slice's coordinate system as PlanDBL places it; the plan dose there must equal the level.
        /// </summary>
        [Fact]
        public void Isolines_LieWhereTheDoseEqualsTheLevel()
        {
            var loaded = Load();
            IVolumeCube cube = loaded.PlanDBL.GetPlanDoseVolumeCube(loaded.Plan);
            CoordinateSystem view = DoseTests.View(3);
            Assert.True(cube.GetRawDataPositionAndSize(view, out int width, out int height, out CoordinateSystem frame));
            double[] data = cube.GetData(view, width, height);
            // GetData returns the slice row by row in one flat array. Row i is elements i*width up
            // to i*width + width - 1, and CreateIsobars takes it as jagged rows.
            double[][] rows = Enumerable.Range(0, height).Select(i => data.Skip(i * width).Take(width).ToArray()).ToArray();

            // Both levels lie inside the slice's dose range, so one isobar is expected per level.
            var isobars = Isobar.CreateIsobars(rows, out _, out _, new[] { 4.5, 4.75 }).ToArray();

            Assert.Equal(2, isobars.Length);
            foreach (IsobarPoint point in isobars.SelectMany(isobar => isobar.Points))
            {
                // Row and Column are pixel indices. Adding 0.5 centres them on the pixel, and
                // dividing by the size normalises them to 0..1, which frame maps to patient mm.
                // Column 2 of a width of 5 becomes 0.5.
                Point3D patient = frame.Transform(new Point3D((point.Column + 0.5) / width, (point.Row + 0.5) / height, 0));
                Assert.Equal(point.Value, loaded.PlanDBL.GetPlanDoseValue(patient, loaded.Plan.FOR, loaded.Plan).Value, 9);
            }
        }

        [Fact]
        public void GetColor_RunsThePaletteFromMinimumToMaximum()
        {
            var loaded = Load();
            IVolumeCube cube = loaded.PlanDBL.GetPlanDoseVolumeCube(loaded.Plan);
            // MinValue and MaxValue are read only after UpdateMinMaxRange reports success.
            Assert.True(cube.UpdateMinMaxRange());
            Func<double, System.Drawing.Color> color = value => loaded.PlanDBL.GetColor(loaded.Plan, value, ColorPalette.Rainbow).Value;
            double min = cube.MinValue.Value, max = cube.MaxValue.Value;

            // Rainbow runs blue at the minimum, green without red at the midpoint, and red without
            // blue at the maximum. Values above the maximum get the maximum's colour.
            Assert.Equal((0, 0, 255), (color(min).R, color(min).G, color(min).B));
            Assert.Equal((0, 255), (color((min + max) / 2).R, color((min + max) / 2).G));
            Assert.Equal((255, 0), (color(max).R, color(max).B));
            Assert.Equal(color(max), color(max + 10));
        }

        [Fact]
        public void SetIsolineValue_Rounds_ReplacesADuplicate_KeepsTheEditedOne()
        {
            // Values are rounded to two decimals: 50.001 gives 50.0 and 33.336 gives 33.34. Then
            // 19.996 rounds to 20.0, which equals the other line's value, and only that other line
            // is left in the list.
            var edited = new IsolineDM(50.0);
            var other = new IsolineDM(20.0);
            var setup = new IsolineSetupDM(new IIsolineDM[] { edited, other });
            var plan_dbl = mFactory.CreatePlanDBL(mFactory.CreateDoseDBL(mFactory), mFactory) as IIsolineBL;

            Assert.True(plan_dbl.SetIsolineValue(50.001, edited, setup));
            Assert.Equal(new double?[] { 50.0, 20.0 }, setup.IsolinesList.Select(isoline => isoline.Value));
            Assert.True(plan_dbl.SetIsolineValue(33.336, edited, setup));
            Assert.Equal(33.34, edited.Value);
            Assert.True(plan_dbl.SetIsolineValue(19.996, edited, setup));
            Assert.Equal(new IIsolineDM[] { other }, setup.IsolinesList);
        }
    }
}
