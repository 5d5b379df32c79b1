using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BLCommon;
using DM;
using Xunit;

namespace BL.Tests
{
    /// <summary>
    /// Export of plans and of a patient's other objects through ExportDBL and WindowsStorageServices, on loaded files.
    /// </summary>
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, and Dispose deletes it.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "export_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        private static string[] FileNames(string _folder)
        {
            // Ordinal order keeps the comparison independent of culture.
            return Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void Export_CopiesPlanFilesIntoPatientFolder_SecondExportNumbersFolder()
        {
            TestFiles.Patient written = TestFiles.WritePatient(Path.Combine(mFolder, "in"));
            string rt_image = TestFiles.WriteRtImage(written.Folder, written.Study, written.PlanUid, 1).Path;
            IPlan plan = DatedTests.Load(written.Folder).DataModel.GetPlans().Single();
            // One beam dose file is deleted after loading, so its object stays in the plan with no
            // file behind it.
            File.Delete(written.BeamDosePaths[1]);
            IExportDBL export = new ExportDBL();
            var changes = new List<string>();
            export.PropertyChanged += (s, e) => changes.Add(e.PropertyName + "=" + export.ExportInProgress);
            var action = new ActionInfo();
            string output = Path.Combine(mFolder, "out");

            // The first export reports into action. The second passes null, and its run must work
            // without one.
            Assert.True(export.Export(new List<IPlan> { plan }, null, output, "NA", action));
            Assert.True(export.Export(new List<IPlan> { plan }, null, output, "NA", null));

            // The deleted beam dose is absent from the expected files. The other eight plan files
            // and the RT image are all copied.
            string[] expected = written.CtPaths.Concat(new[] { written.StructureSetPath, written.PlanPath, written.PlanDosePath, written.BeamDosePaths[0], rt_image })
                .Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
            string today = DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            Assert.Equal(expected, FileNames(Path.Combine(output, today + "_Doe^John")));
            // Exporting again into the same output gives a numbered folder: date, "_02_", then
            // patient name.
            Assert.Equal(expected, FileNames(Path.Combine(output, today + "_02_Doe^John")));
            // Nine objects are counted, including the deleted beam dose. That one yields the
            // single "Null Source Path" status.
            Assert.Equal(9, action.ProgressMax);
            Assert.Equal(9, action.ProgressState);
            Assert.Equal(new[] { "Null Source Path" }, action.StatusInformation);
            Assert.False(action.TaskInProgress);
            // Each export raises ExportInProgress twice: true at start, false at end.
            Assert.Equal(new[] { "ExportInProgress=True", "ExportInProgress=False", "ExportInProgress=True", "ExportInProgress=False" }, changes);
        }

        [Fact]
        public void ExportPatientData_NonPlanObjects_BracesInNames_NumbersClashingFiles()
        {
            // Braces in the patient name must come through literally, though the output paths are
            // built from format strings.
            TestFiles.Study study = TestFiles.NewStudy("PAT2", "Doe^{John}");
            string series_uid = TestFiles.NewUid();
            // Two structure sets with distinct UIDs in separate folders, both renamed RS{1}.dcm,
            // so their names clash in the output.
            foreach (string folder in new[] { "a", "b" })
            {
                string path = TestFiles.WriteStructureSet(Directory.CreateDirectory(Path.Combine(mFolder, "in", folder)).FullName, study, series_uid,
                    new[] { TestFiles.NewUid() }, new[] { 0.0 }, new TestFiles.Roi[0]).Path;
                File.Move(path, Path.Combine(Path.GetDirectoryName(path), "RS{1}.dcm"));
            }
            IDataModel model = DatedTests.Load(Path.Combine(mFolder, "in")).DataModel;
            IPatient patient = model.GetPatients().Single();
            var data = new Dictionary<IPatient, HashSet<IDataCommon>> { { patient, new NonPlanObjectsBL(patient, model).Objects } };
            var action = new ActionInfo();
            // {0} is filled with the patient folder and {1} with the file name.
            string format = Path.Combine(mFolder, "out", "{0}", "{1}");

            Assert.Equal(2, data[patient].Count);
            Assert.True(new ExportDBL().ExportPatientData(data, new WindowsStorageServices(), format, "{0}_", "NA", action));
            // The second export goes into a folder prefixed "02_" through the "{0}_" prefix
            // format.
            Assert.True(new ExportDBL().ExportPatientData(data, new WindowsStorageServices(), format, "{0}_", "NA", action));

            // The clashing file gets "_02" before its extension. Braces in the file name stay
            // literal.
            Assert.Equal(new[] { "RS{1}.dcm", "RS{1}_02.dcm" }, FileNames(Path.Combine(mFolder, "out", "Doe^{John}")));
            Assert.Equal(new[] { "RS{1}.dcm", "RS{1}_02.dcm" }, FileNames(Path.Combine(mFolder, "out", "02_Doe^{John}")));
            Assert.Equal(2, action.ProgressState);
            Assert.Empty(action.StatusInformation);

            // A copy that fails with no name clash ends and reports it.
            var copy = Task.Run(() => new WindowsStorageServices().Copy(Directory.GetFiles(Path.Combine(mFolder, "in", "a"))[0], Path.Combine(mFolder, "out", new string('x', 300) + "{0}.dcm")));
            Assert.True(copy.Wait(TimeSpan.FromSeconds(30)));
            Assert.False(copy.Result);
        }
    }
}
