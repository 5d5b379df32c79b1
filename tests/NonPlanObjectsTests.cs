/*
 * Checks that NonPlanObjectsBL lists the series and structure sets of a patient that no plan
 * references, and that it keeps the list current as more files load. Each test writes DICOM files
 * with TestFiles and loads some of them through DataModelPopulator. It then builds the BL over the
 * loaded patient, feeds further single files through the same populator, and checks Objects, the
 * NonPlanObjectsUpdated count and GetNewestDateTime. Dispose removes the per-test folder
 * recursively.
 */
using System;
using System.IO;
using System.Linq;
using DM;
using Pop;
using Xunit;

namespace BL.Tests
{
    /// <summary>
    /// A patient's series and structure sets that no plan uses, through NonPlanObjectsBL on loaded files.
    /// </summary>
    public class NonPlanObjectsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the GUID gives every test its own folder.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "nonplan_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        [Fact]
        public void Objects_ListsUnusedSeriesAndStructureSets_UpdatesOnSeriesAndPlanAdded()
        {
            TestFiles.Patient written = TestFiles.WritePatient(Path.Combine(mFolder, "plan"));
            // "other" holds a series and structure set that the written patient's plan does not
            // reference; "later" is not part of the initial Load, so its files arrive only through
            // PopulateFromFiles after the BL exists.
            string other = Directory.CreateDirectory(Path.Combine(mFolder, "other")).FullName;
            string later = Directory.CreateDirectory(Path.Combine(mFolder, "later")).FullName;
            string series_uid = TestFiles.NewUid(), later_series_uid = TestFiles.NewUid();
            var ct = TestFiles.WriteCtSeries(other, written.Study, series_uid, 2, 2, new[] { 1.0, 1.0 }, new[] { 0.0 }, 1, (s, r, c) => 0);
            // The structure set references series_uid, but no plan references the structure set
            // yet, so both count as non-plan objects.
            string structure_set_uid = TestFiles.WriteStructureSet(other, written.Study, series_uid, ct.Uids, new[] { 0.0 }, new TestFiles.Roi[0]).Uid;
            string later_ct = TestFiles.WriteCtSeries(later, written.Study, later_series_uid, 2, 2, new[] { 1.0, 1.0 }, new[] { 0.0 }, 1, (s, r, c) => 0).Paths[0];
            // The later CT gets a newer creation date, so once it loads the newest date moves from
            // January 1 to March 15.
            DatedTests.SetCreationDate(later_ct, "20240315");
            // Plan2 references the structure set in "other"; loading it moves that structure set
            // and its series out of the list.
            string plan = TestFiles.WritePlan(later, written.Study, TestFiles.NewUid(), structure_set_uid, new[] { new TestFiles.Beam(1, "AP") }, "Plan2").Path;
            DataModelPopulator populator = DatedTests.Load(written.Folder, other);
            IPatient patient = populator.DataModel.GetPatients().Single();
            INonPlanObjectsBL non_plan = new NonPlanObjectsBL(patient, populator.DataModel);
            int updates = 0;
            non_plan.NonPlanObjectsUpdated += (s, e) => updates++;
            // Ordinal sorting makes the comparison independent of the order in which Objects
            // yields its items.
            Func<string[]> uids = () => non_plan.Objects.Select(item => item.UID).OrderBy(uid => uid, StringComparer.Ordinal).ToArray();

            // The patient's own series and structure set are used by its plan, so only the pair
            // from "other" is listed.
            Assert.Equal(new[] { series_uid, structure_set_uid }.OrderBy(uid => uid, StringComparer.Ordinal), uids());
            Assert.Equal(new DateTime(2024, 1, 1, 9, 30, 0), non_plan.GetNewestDateTime(new DatedBL()));

            // Loading one file into the existing populator must raise exactly one update.
            populator.PopulateFromFiles(new[] { new FilePath(later, Path.GetFileName(later_ct)) }, null, null, new GeneratorID());
            Assert.Equal(1, updates);
            Assert.Equal(new[] { series_uid, structure_set_uid, later_series_uid }.OrderBy(uid => uid, StringComparer.Ordinal), uids());
            Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 0), non_plan.GetNewestDateTime(new DatedBL()));

            populator.PopulateFromFiles(new[] { new FilePath(later, Path.GetFileName(plan)) }, null, null, new GeneratorID());
            Assert.Equal(2, updates);
            // After Plan2 loads, only the later series is left: series_uid and structure_set_uid
            // are now reachable from a plan.
            Assert.Equal(new[] { later_series_uid }, uids());
            non_plan.Release();
        }

        [Fact]
        public void Objects_SeriesCompletedAfterConstruction_Joins()
        {
            TestFiles.Study study = TestFiles.NewStudy();
            string series_uid = TestFiles.NewUid();
            Directory.CreateDirectory(mFolder);
            var ct = TestFiles.WriteCtSeries(mFolder, study, series_uid, 2, 2, new[] { 1.0, 1.0 }, new[] { 0.0 }, 1, (s, r, c) => 0);
            string structure_set = TestFiles.WriteStructureSet(mFolder, study, series_uid, ct.Uids, new[] { 0.0 }, new TestFiles.Roi[0]).Path;
            var populator = new DataModelPopulator(new DataModel(), new ObjectMap());
            // Only the structure set is loaded here; the series it references does not exist in
            // the model when the BL is built.
            populator.PopulateFromFiles(new[] { new FilePath(mFolder, Path.GetFileName(structure_set)) }, null, null, new GeneratorID());
            INonPlanObjectsBL non_plan = new NonPlanObjectsBL(populator.DataModel.GetPatients().Single(), populator.DataModel);

            // The series arrives after construction, and the BL must pick it up from the model's
            // change and not only from its initial scan.
            populator.PopulateFromFiles(new[] { new FilePath(mFolder, Path.GetFileName(ct.Paths[0])) }, null, null, new GeneratorID());
            Assert.Contains(non_plan.Objects, item => item.UID == series_uid);
        }
    }
}
