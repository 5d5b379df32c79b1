using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BLCommon;
using DM;
using MathNet.Spatial.Euclidean;
using Xunit;

namespace BL.Tests
{
    /// <summary>
    /// DVHs of ROIs in a uniform plan dose, through BLClassFactory's DVHUpdater and DoseStatisticsBL, on files the test writes.
    /// </summary>
    public class DvhTests : IDisposable
    {
        /// <summary>The uniform dose (Gy): stored 205 times DoseGridScaling 0.01, in the middle of a 0.1 Gy bin.</summary>
        private const double Dose = 2.05;

        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder, and Dispose
        /// deletes it with everything written under it.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "dvh_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        [Fact]
        public void DvhUpdater_UniformDose_StepAtDose_AndRoiReachingOutsideNotCovered()
        {
            WritePlanWithUniformDose(mFolder);
            DataModelPopulator populator = RoiTests.Load(mFolder);
            IDataModel model = populator.DataModel;
            IPlan plan = Assert.Single(model.GetPlans());
            // ROIs come in written order: Box (number 1) first, then Out (number 2).
            IROI box = plan.StructureSet.ROIs.First(), out_roi = plan.StructureSet.ROIs.Last();

            var factory = new BLClassFactory();
            IDoseStatisticsClassFactory statistics_factory = factory;
            // The statistics read doses through plan_bl and volumes through structure_set_bl, so
            // both are built before it.
            IPlanDBL plan_bl = factory.CreatePlanDBL(factory.CreateDoseDBL(factory), factory);
            IStructuresetDBL structure_set_bl = factory.CreateStructureSetDBL(factory.CreateRoiCalculationManager(factory));
            IDoseStatisticsBL statistics = statistics_factory.CreateDoseStatisticsBL(structure_set_bl, plan_bl, new Histogram());
            // Updaters are made before the additional data is populated, so they hear the ROI
            // rebuild that produces the DVHs.
            foreach (IROI roi in plan.StructureSet.ROIs)
            {
                IRoiCalculationServices services = structure_set_bl.RoiCalculationManager.GetRoiCalculationServices(roi);
                factory.CreateRoiUpdater(roi, services);
                statistics_factory.CreateDVHUpdater(roi, plan, model, new DataFactory(), plan_bl, services, statistics);
            }
            // No DVH exists before the structure set's additional data is populated.
            Assert.False(statistics.AnyDvhAvailable(plan));
            Assert.NotNull(plan_bl.GetPlanDoseVolumeCube(plan));
            // The plan dose is ready before population starts, so the DVH is computed against a
            // loaded dose.
            Assert.True(SpinWait.SpinUntil(() => plan_bl.AreNeededDosesInitialized(plan), TimeSpan.FromSeconds(20)));

            populator.StartPopulateAdditionalData(plan.StructureSet, new ActionInfo());

            // One DVH per ROI: Box and Out.
            Assert.True(SpinWait.SpinUntil(() => plan.DVHs.Count() == 2 && statistics.AllDvhAreCalculated(plan), TimeSpan.FromSeconds(30)));
            Assert.True(statistics.AnyDvhAvailable(plan));
            IDVH dvh = model.GetDVH(box, plan);
            Assert.Equal(DVH_CALCULATION_STATE.SUCCESS, dvh.CalculationState);
            Point2D[] relative = statistics.GenerateRelativeHistorgamPoints(dvh).ToArray();
            // Every voxel holds 2.05 Gy, so the whole ROI gets at least any dose up to 2.05 (100%)
            // and nothing above it (0%). As 2.05 lies mid-bin, no point sits on the step.
            Assert.All(relative, point => Assert.Equal(point.X <= Dose ? 100 : 0, point.Y, 9));
            // The curve ends within one bin above the dose, e.g. between 2.05 and 2.15 for a 0.1
            // bin.
            Assert.InRange(relative.Last().X, Dose, Dose + dvh.BinSize);
            Assert.InRange(statistics.CalculateSignificantMaxDose(relative).Value, Dose, Dose + dvh.BinSize);
            double volume = RoiTests.WaitForVolume(structure_set_bl, box) ?? 0;
            // This is the Box ROI's volume, and the absolute points scale from it.
            Assert.Equal(24.0, volume, 6);
            Point2D[] absolute = statistics.GenerateAbsoluteHistorgamPoints(dvh).ToArray();
            Assert.Equal(relative.Length, absolute.Length);
            // Absolute Y is relative percent times volume: 100% of 24 gives 24, 0% gives 0.
            Assert.All(relative.Zip(absolute), pair => Assert.Equal(pair.First.Y * volume / 100, pair.Second.Y, 9));
            // 25% of 24 is 6, and 6 of 24 is 25%.
            Assert.Equal((6.0, 25.0), (statistics.GetAbsoluteVolume(25, box).Value, statistics.GetRelativeValue(6, box).Value));
            // Only Out reaches outside the dose grid, so only it is reported.
            Assert.Equal(new[] { out_roi }, statistics.GetRoisNotCoveredByDose(plan));
        }

        /// <summary>
        /// A viewer opens a plan through DataFramework's objects, closes it and opens it again: the dose, the ROI volume
        /// and the DVH come the second time too.
        /// </summary>
        [Fact]
        public void PlanOpenedClosedAndOpenedAgain_DoseVolumeAndDvhComeAgain()
        {
            string data = Path.Combine(mFolder, "data");
            WritePlanWithUniformDose(data);
            // The settings file lives in mFolder, so Dispose removes it too.
            var framework = new DataFramework(Path.Combine(mFolder, "settings.xml"));
            var loaded = new ManualResetEventSlim();
            // The handler is attached before loading starts, so the finished event cannot be
            // missed.
            framework.GetDataModelPopulator(framework.DataModel).LoadingFromFoldersFinished += (sender, e) => loaded.Set();
            framework.AddDirectoriesToDataModelAsync(new[] { data });
            Assert.True(loaded.Wait(20000));
            IPlan plan = Assert.Single(framework.DataModel.GetPlans());
            IROI box = plan.StructureSet.ROIs.First();
            IStructuresetDBL structure_set_bl = framework.StructuresetDBL;

            // Starts null; each open must yield a different CumulativeHistogram instance, which
            // proves the second open recomputed it.
            IEnumerable<uint> histogram = null;
            for (int open = 0; open < 2; open++)
            {
                // Updaters are created again on each open, after the previous open's release.
                foreach (IROI roi in plan.StructureSet.ROIs)
                {
                    IRoiCalculationServices services = structure_set_bl.RoiCalculationManager.GetRoiCalculationServices(roi);
                    framework.BLRoiClassFactory.CreateRoiUpdater(roi, services);
                    framework.BLDoseStatisticsClassFactory.CreateDVHUpdater(roi, plan, framework.DataModel, framework.DataFactory, framework.PlanDBL, services, framework.DoseStatiscticsBL);
                }
                Assert.NotNull(framework.PlanDBL.GetPlanDoseVolumeCube(plan));
                framework.PopulateAdditionalData(plan);

                Assert.True(SpinWait.SpinUntil(() => framework.DoseDBL.IsDoseInitialized(plan.Doses.Single()), TimeSpan.FromSeconds(20)));
                Assert.Equal(24.0, RoiTests.WaitForVolume(structure_set_bl, box) ?? 0, 6);
                // The ROI's volume is set before the DVH updater, told of the same rebuild, adds the DVH.
                IDVH dvh = null;
                // != on the histogram compares references, so a DVH left over from the first open
                // does not pass.
                Assert.True(SpinWait.SpinUntil(() => (dvh = framework.DataModel.GetDVH(box, plan)) != null
                    && dvh.CumulativeHistogram != histogram && dvh.CalculationState == DVH_CALCULATION_STATE.SUCCESS, TimeSpan.FromSeconds(30)));
                histogram = dvh.CumulativeHistogram;

                // Population is cancelled and awaited before services and caches are released, so
                // the next open starts from nothing cached.
                framework.CancelAdditionalPopulationAndRelease(plan).Wait();
                structure_set_bl.ReleaseReconstructionServices(plan.StructureSet);
                framework.PlanDBL.ClearCache(plan);
                framework.DoseDBL.ClearCache(plan);
            }
            framework.StopAsync().Wait();
        }

        /// <summary>A CT, a structure set with a box ROI and one reaching outside the dose, a plan and its uniform plan dose.</summary>
        private static void WritePlanWithUniformDose(string _folder)
        {
            var study = TestFiles.NewStudy();
            string plan_uid = TestFiles.NewUid();
            var written = RoiTests.WriteCtAndStructureSet(_folder, study, TestFiles.BoxRoi(1, "Box", "PTV", RoiTests.Z, -20, -20, 20, 20),
                TestFiles.BoxRoi(2, "Out", "ORGAN", new[] { 6.0, 9, 12, 15, 18 }, -20, -20, 20, 20));
            TestFiles.WritePlan(_folder, study, plan_uid, written.StructureSetUid, new[] { new TestFiles.Beam(1, "AP") });
            // Dose grid: origin -30,-30 with 21×21 points 3 apart spans -30 to 30, covering the
            // box's -20 to 20. Each voxel stores 205, and 205 × 0.01 = 2.05 Gy.
            TestFiles.WriteDose(_folder, study, plan_uid, null, new[] { -30.0, -30, 0 }, 21, 21, new[] { 3.0, 3.0 }, RoiTests.Z, 0.01, (f, r, c) => 205);
        }
    }
}
