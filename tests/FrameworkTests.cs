using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DM;
using Xunit;

namespace BL.Tests
{
    public class FrameworkTests : IDisposable
    {
        /// <summary>
        /// CreateTempSubdirectory makes the folder, so settings can be written into it at once.
        /// </summary>
        private readonly string mFolder = Directory.CreateTempSubdirectory("fw").FullName;

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        /// <summary>
        /// The framework as the start creates it, on a settings file whose watched changes go out after a second (the
        /// program's default is five): a file is read once its copy is finished, as a copy holds it locked until then.
        /// </summary>
        private DataFramework CreateFramework()
        {
            string settings = Path.Combine(mFolder, "settings.xml");
            // The timeout is stored before the framework reads the settings file.
            new Setup(settings).FolderRefreshTimeout = 1;
            return new DataFramework(settings);
        }

        [Fact]
        public void LicenceIsRefusedAndTheStateReadsSo()
        {
            DataFramework framework = CreateFramework();
            ILicenseBL licence = framework.LicenseBL;

            licence.InitializeSetupDM(framework.SetupDM);
            // No licence server is reachable from the test, so the licence is refused and the log
            // says why.
            Assert.False(licence.IsLicenseValid(framework.SetupDM));
            Assert.Contains("server connection problem", licence.GetLicenseLogString(framework.SetupDM));
            Assert.False(framework.SetupDM.IsLicenseServerAllowed);

            // Made-up keys are refused.
            Assert.False(licence.SetAndValidateLicense("COMPUTER-KEY", "ACTIVATION-KEY", framework.SetupDM));
            Assert.False(licence.SetLicenseKey("ABCD-EFGH-IJKL", framework.SetupDM));
            Assert.Contains("invalid key", licence.GetLicenseLogString(framework.SetupDM));
            Assert.EndsWith("RequestTrial", licence.GetRegistrationFormURL());
        }

        [Fact]
        public void LoadsWatchesAndStopsWithoutDatabase()
        {
            string data = Directory.CreateDirectory(Path.Combine(mFolder, "data")).FullName;
            TestFiles.Patient patient = TestFiles.WritePatient(data);
            DataFramework framework = CreateFramework();
            var changed = new List<string>();
            framework.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // mFolder holds no database, so UseDatabase fails and raises UnableToUseDatabase.
            Assert.False(framework.UseDatabase(mFolder));
            Assert.True(framework.UnableToUseDatabase);
            Assert.Contains(nameof(IDataFramework.UnableToUseDatabase), changed);

            var loaded = new ManualResetEventSlim();
            // The handler is attached before loading starts, so the event cannot be missed.
            framework.GetDataModelPopulator(framework.DataModel).LoadingFromFoldersFinished += (sender, e) => loaded.Set();
            framework.AddDirectoriesToDataModelAsync(new[] { data });
            Assert.True(loaded.Wait(20000));
            ISeries series = framework.DataModel.GetSeries().Single(s => s.Modality == "CT");
            // The patient's three CT images.
            Assert.Equal(3, series.ObjectsCount);
            Assert.Single(framework.DataModel.GetPlans());

            // A file copied into the watched folder joins the model, a renamed one follows, a deleted one leaves.
            string extra = TestFiles.WriteCtSeries(mFolder, patient.Study, patient.SeriesUid, 8, 8, new[] { 2.0, 2.0 }, new[] { 9.0 }, 3, (s, r, c) => 0).Paths[0];
            File.Copy(extra, Path.Combine(data, "copy.dcm"));
            Assert.True(SpinWait.SpinUntil(() => series.ObjectsCount == 4, 20000));
            string moved = Path.Combine(data, "moved.dcm");
            // The plan keeps its identity. Only its source path follows the rename.
            File.Move(patient.PlanPath, moved);
            Assert.True(SpinWait.SpinUntil(() => framework.DataModel.GetPlans().SingleOrDefault()?.DataSourceInfoInterface.Sources.FirstOrDefault()?.Source == moved, 20000));
            File.Delete(patient.CtPaths[0]);
            Assert.True(SpinWait.SpinUntil(() => series.ObjectsCount == 3, 20000));

            // A folder moved in is read; renamed, its objects' sources follow; a file deleted in it then leaves; moved out, its objects leave.
            Func<int> doses = () => framework.DataModel.GetPlans().Single().Doses.Count();
            string outside = Directory.CreateDirectory(Path.Combine(mFolder, "outside")).FullName, rt = Path.Combine(data, "rt"), rt_moved = Path.Combine(data, "rt_moved");
            string[] dose_files = patient.BeamDosePaths.Select(Path.GetFileName).ToArray();
            Array.ForEach(dose_files, file => File.Move(Path.Combine(data, file), Path.Combine(outside, file)));
            Assert.True(SpinWait.SpinUntil(() => doses() == 1, 20000));
            Directory.Move(outside, rt);
            Assert.True(SpinWait.SpinUntil(() => doses() == 3, 20000));
            Directory.Move(rt, rt_moved);
            // Both beam doses now have sources under the renamed folder.
            Assert.True(SpinWait.SpinUntil(() => framework.DataModel.GetPlans().Single().Doses.SelectMany(d => d.DataSourceInfoInterface.Sources).Count(s => s.Source.StartsWith(rt_moved)) == 2, 20000));
            File.Delete(Path.Combine(rt_moved, dose_files[0]));
            Assert.True(SpinWait.SpinUntil(() => doses() == 2, 20000));
            Directory.Move(rt_moved, outside);
            Assert.True(SpinWait.SpinUntil(() => doses() == 1, 20000));

            framework.DoNotWatchFolders(new[] { data });
            File.Delete(patient.CtPaths[1]);
            // The CT count stays 3 once data is no longer watched.
            Thread.Sleep(500);
            Assert.Equal(3, series.ObjectsCount);

            framework.StopAsync().Wait();
            Assert.True(framework.IsStopping);
        }

        [Fact]
        public void SchedulerStartedAgainAfterStopPassesChangesOn()
        {
            DataFramework framework = CreateFramework();
            var changes = new Pop.FileSystemChanges();
            using var scheduler = new BatchFileSystemChangesScheduler(framework.FileSystemChangeAgent, changes, 0);
            scheduler.ListenerStart();
            scheduler.ListenerStop();
            // Starting again after a stop must still pass changes on.
            scheduler.ListenerStart();

            string ct = TestFiles.WriteCtSeries(mFolder, TestFiles.NewStudy(), TestFiles.NewUid(), 2, 2, new[] { 1.0, 1.0 }, new[] { 0.0 }, 1, (s, r, c) => 0).Paths[0];
            // The change is queued directly, not seen by a watcher: mFolder is not a watched
            // folder.
            changes.AddFileSystemChange(new Pop.FileSystemChange { Change = Pop.FileSystemChange.ChangeType.CREATED, Path = new FilePath(mFolder, Path.GetFileName(ct)) });
            Assert.True(SpinWait.SpinUntil(() => framework.DataModel.GetSeries().Any(), 20000));
            framework.StopAsync().Wait();
        }

        [Fact]
        public void StartChecksTheLicenceFirstAndStops()
        {
            var start = new ProcessStartInfo("dotnet", $"\"{typeof(App.Program).Assembly.Location}\" --settings \"{Path.Combine(mFolder, "s.xml")}\" \"{mFolder}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            using Process process = Process.Start(start);
            // Output is read to its end before waiting for exit, so a full output pipe cannot
            // stall the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // The program stops with a failure code after the licence check fails.
            Assert.NotEqual(0, process.ExitCode);
            Assert.Contains("server connection problem", output);
            Assert.Contains("RequestTrial", output);
        }
    }
}
