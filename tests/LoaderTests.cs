using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BLCommon;
using DM;
using Pop;
using Xunit;

namespace BL.Tests
{
    /// <summary>
    /// Loading folders and files into the data model through DataModelPopulator and Pop.Loader.
    /// </summary>
    public class LoaderTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "loader_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        [Fact]
        public void PopulateFromFolders_LinksEverything_AndFilesAndAdditionalDataJoin()
        {
            TestFiles.Patient written = TestFiles.WritePatient(Path.Combine(mFolder, "p"));
            // A non-DICOM file is skipped and counted in FilesSkipped.
            File.WriteAllText(Path.Combine(written.Folder, "notes.txt"), "not DICOM");
            var populator = new DataModelPopulator(new DataModel(), new ObjectMap());
            var finished = new List<string>();
            populator.LoadingFromSingleFolderFinished += (s, e) => finished.Add(e.ObjectAdded);
            populator.LoadingFromFoldersFinished += (s, e) => finished.Add("all");
            var collector = new FilePathCollector();
            var informations = new LoadingInformations();

            populator.PopulateFromFolders(new Directories(new[] { mFolder }), new ActionInfo(), CancellationToken.None, null, new GeneratorID(), collector, informations, 2, 1);

            // The one folder reports first, then the whole load.
            Assert.Equal(new[] { mFolder, "all" }, finished);
            Assert.Equal(1, informations.FilesSkipped);
            // Eight DICOM files: three CT images, structure set, plan, plan dose and two beam
            // doses.
            Assert.Equal(8, collector.ParsedFiles[mFolder].Count());
            IDataModel model = populator.DataModel;
            IPatient patient = Assert.Single(model.GetPatients());
            Assert.Single(model.GetFramesOfReference());
            ISeries ct = model.GetSeries().Single(series => series.UID == written.SeriesUid);
            Assert.Equal(written.CtUids, ct.Objects.Select(image => image.UID));
            IStructureSet structure_set = Assert.Single(model.GetStructureSets());
            Assert.Equal(written.CtUids, structure_set.ReferencedContourImages.Select(reference => reference.Item2?.UID));
            Assert.Equal(new[] { "PTV", "Body" }, structure_set.ROIs.Select(roi => roi.ROIName));
            IPlan plan = Assert.Single(model.GetPlans());
            Assert.Same(structure_set, plan.StructureSet);
            // GetBeam takes an index from 0, while Beams is keyed by beam number, as Beams[2]
            // below.
            Assert.Equal(new[] { 1, 2 }, Enumerable.Range(0, plan.NumberOfBeams).Select(i => plan.GetBeam(i).BeamNumber));
            Assert.Equal(BeamTechniqueType.Arc, plan.Beams[2].BeamTechnique);
            Assert.Contains(plan.Doses, dose => dose.UID == written.PlanDoseUid && dose.DoseSummationType == SummationType.PLAN);
            Assert.Equal(written.BeamDoseUids, written.Beams.Select(beam => Assert.Single(plan.Beams[beam.Number].Doses).UID));
            Assert.All(model.GetDoses(), dose => Assert.Same(plan, dose.GetPlan()));
            Assert.All(new IDataCommon[] { ct, structure_set, plan }.Concat(ct.Objects).Concat(model.GetDoses()),
                item => Assert.Equal(CompletenessStateType.Complete, item.CompletenessStateInterface.CompletenessState));
            // Loading from folders leaves contours unread. They come with the additional data.
            Assert.All(structure_set.ROIs, roi => Assert.False(roi.ContoursInitialized));

            // There are two ROIs, and the wait ends after two property changes.
            var contours_set = new CountdownEvent(2);
            foreach (IROI roi in structure_set.ROIs)
            {
                roi.PropertyChanged += (s, e) => contours_set.Signal();
            }
            populator.StartPopulateAdditionalData(structure_set, new ActionInfo());
            Assert.True(contours_set.Wait(TimeSpan.FromSeconds(30)));
            Assert.All(structure_set.ROIs, roi => Assert.Equal(3, roi.ContoursList.Count(contour => contour.GetContourPointGeometery() == ContourPointsGeometry.Arc)));

            string other = Path.Combine(mFolder, "added");
            Directory.CreateDirectory(other);
            TestFiles.WriteCtSeries(other, written.Study, written.SeriesUid, 8, 8, new[] { 2.0, 2.0 }, new[] { 9.0 }, 3, (s, r, c) => 0);
            bool initialized = false;
            populator.InitializationFinished += (s, e) => initialized = true;
            // PopulateFromFiles runs synchronously: initialization has finished when it returns.
            populator.PopulateFromFiles(new[] { new FilePath(other, "CT1.dcm") }, new ActionInfo(), null, new GeneratorID());
            Assert.True(initialized);
            Assert.Equal(4, ct.ObjectsCount);
        }

        [Fact]
        public void LoadDICOMFromIndividualFiles_ReverseOrder_LinksStubs()
        {
            TestFiles.Patient written = TestFiles.WritePatient(mFolder);
            // Reversed, the two beam doses come first, so Skip(2) leaves plan dose, plan and
            // structure set.
            string[] rt_files = new[] { written.StructureSetPath, written.PlanPath, written.PlanDosePath }.Concat(written.BeamDosePaths).Reverse().ToArray();
            var model = new DataModel();
            var map = new ObjectMap();
            var loader = new Loader();
            Action<IEnumerable<string>> load = paths => loader.LoadDICOMFromIndividualFiles(paths.Select(path => new FilePath(mFolder, Path.GetFileName(path))), model, null, map, CancellationToken.None, null, new GeneratorID());

            // Beam doses alone create the plan as a NotLoaded stub, and they link to it.
            load(written.BeamDosePaths.Reverse());
            IPlan stub = Assert.Single(model.GetPlans());
            Assert.Equal(CompletenessStateType.NotLoaded, stub.CompletenessStateInterface.CompletenessState);
            Assert.All(model.GetDoses(), dose => Assert.Same(stub, dose.GetPlan()));

            load(rt_files.Skip(2));
            IStructureSet structure_set = Assert.Single(model.GetStructureSets());
            // Loaded before the CT, the structure set's image references stay unresolved.
            Assert.All(structure_set.ReferencedContourImages, reference => Assert.Null(reference.Item2));
            load(written.CtPaths.Reverse());

            IPlan plan = Assert.Single(model.GetPlans());
            // Loading the plan file completes the stub in place rather than adding a second plan.
            Assert.Same(stub, plan);
            Assert.Equal(CompletenessStateType.Complete, plan.CompletenessStateInterface.CompletenessState);
            Assert.Same(structure_set, plan.StructureSet);
            Assert.Equal(written.BeamDoseUids, written.Beams.Select(beam => Assert.Single(plan.Beams[beam.Number].Doses).UID));
            Assert.Equal(written.CtUids, structure_set.ReferencedContourImages.Select(reference => reference.Item2?.UID));
            Assert.Equal(written.CtUids, Assert.Single(model.GetSeries(), series => series.UID == written.SeriesUid).Objects.Select(image => image.UID));
        }

        [Fact]
        public void RemoveDICOMFromIndividualFiles_LeavesStubsWhereStillReferred()
        {
            TestFiles.Patient written = TestFiles.WritePatient(mFolder);
            var model = new DataModel();
            var map = new ObjectMap();
            var loader = new Loader();
            loader.LoadDICOMFromFolder(new ListedDirectory(mFolder), model, null, map, CancellationToken.None, null, new GeneratorID(), null, null, 1);
            IPlan plan = model.GetPlans().Single();
            IStructureSet structure_set = plan.StructureSet;

            FilePath[] removed = new[] { written.PlanPath, written.CtPaths[0] }.Select(path => new FilePath(mFolder, Path.GetFileName(path))).ToArray();
            // The plan stays as a stub because its doses still refer to it. The removed CT's
            // reference becomes null.
            loader.RemoveDICOMFromIndividualFiles(removed, model, map);

            Assert.Same(plan, model.GetPlans().Single());
            Assert.Equal(CompletenessStateType.NotLoaded, plan.CompletenessStateInterface.CompletenessState);
            Assert.Null(structure_set.ReferencedContourImages[0].Item2);
            Assert.Equal(2, model.GetSeries().Single(series => series.UID == written.SeriesUid).ObjectsCount);

            // Loading the removed files again completes the same plan object and relinks the
            // reference.
            loader.LoadDICOMFromIndividualFiles(removed, model, null, map, CancellationToken.None, null, new GeneratorID());
            Assert.Equal(CompletenessStateType.Complete, plan.CompletenessStateInterface.CompletenessState);
            Assert.Equal(written.CtUids[0], structure_set.ReferencedContourImages[0].Item2?.UID);
        }

        [Fact]
        public async Task CancelPopulate_StopsRunningLoad_PauseThenStartLoadsAgain()
        {
            TestFiles.WritePatient(mFolder);
            var populator = new DataModelPopulator(new DataModel(), new ObjectMap());
            var finished = new ManualResetEventSlim();
            IFilePathCollector finished_files = null;
            populator.LoadingFromFoldersFinished += (s, e) => { finished_files = e.ObjectAdded; finished.Set(); };
            var blocking = new BlockingAction();
            IDirectories directories = new Directories(new[] { mFolder });

            populator.StartPopulateFromFolders(directories, blocking, null, new GeneratorID(), new FilePathCollector(), new LoadingInformations(), 1, 1);
            // The load is now held inside TaskInProgress.
            Assert.True(blocking.Entered.Wait(TimeSpan.FromSeconds(30)));
            // Cancel is requested while the load is held, then the gate opens. Awaiting before the
            // gate opened would wait on a load that cannot move.
            Task cancel = populator.CancelPopulate();
            blocking.Gate.Set();
            await cancel;
            Assert.True(finished.IsSet);
            // A cancelled load still raises the finished event, with no collected files.
            Assert.Null(finished_files);
            Assert.False(blocking.TaskInProgress);
            Assert.Empty(populator.DataModel.GetPatients());
            populator.StartPopulateFromDataBase(null, null, null, new long[0]);

            finished.Reset();
            // After a pause, a new start loads the folder fully.
            await populator.PausePopulate();
            populator.StartPopulateFromFolders(directories, new ActionInfo(), null, new GeneratorID(), new FilePathCollector(), new LoadingInformations(), 1, 1);
            Assert.True(finished.Wait(TimeSpan.FromSeconds(30)));
            Assert.NotNull(finished_files);
            Assert.Single(populator.DataModel.GetPatients());
        }

        /// <summary>
        /// An action that holds the load when it starts, until the gate opens.
        /// </summary>
        private class BlockingAction : ActionInfo, IAction
        {
            public ManualResetEventSlim Entered { get; } = new ManualResetEventSlim();

            public ManualResetEventSlim Gate { get; } = new ManualResetEventSlim();

            /// <summary>
            /// Setting true marks the load's start: it signals Entered and blocks the setting
            /// thread until Gate opens. Setting false passes straight through.
            /// </summary>
            bool IAction.TaskInProgress
            {
                get
                {
                    return TaskInProgress;
                }
                set
                {
                    if (value)
                    {
                        Entered.Set();
                        Gate.Wait();
                    }
                    TaskInProgress = value;
                }
            }
        }
    }
}
