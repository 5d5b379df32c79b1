/*
 * Wires the application together: one factory object creates every business component, and the
 * framework owns the main data model, the folder watcher and the optional database. Folder loading
 * goes through one populator per data model, kept in a dictionary under mLock, and loading a root
 * also watches it, with batched changes going to the change agent. Additional-data loads run as
 * cancellable tasks linked to one stop token, so StopAsync can cancel them all. Object IDs come
 * from one interlocked counter, which is raised to the database's highest ID when a database
 * connects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BLCommon;
using DM;
using Pop;

namespace BL
{
    /// <summary>
    /// Creates the settings, the data model and every business object through one BLClassFactory,
    /// loads and watches folders, and uses the database when it can.
    /// </summary>
    public class DataFramework : IDataFramework, INotifyPropertyChanged
    {
        /// <summary>
        /// Cache size handed to the cached database component.
        /// </summary>
        private const int MaxCacheSize = 1000;

        /// <summary>
        /// Guards mPopulators and mWatchedFolders; it is released before any populator is
        /// cancelled, waited on or awaited.
        /// </summary>
        private readonly object mLock = new object();
        /// <summary>
        /// One populator per data model; the main model's populator shares mObjectMap, and any
        /// other model gets its own map.
        /// </summary>
        private readonly Dictionary<IDataModel, DataModelPopulator> mPopulators = new Dictionary<IDataModel, DataModelPopulator>();
        /// <summary>
        /// Running additional-data loads keyed by the object being loaded, each paired with the
        /// token source that cancels it.
        /// </summary>
        private readonly ConcurrentDictionary<object, Tuple<Task, CancellationTokenSource>> mAdditionalPopulations = new ConcurrentDictionary<object, Tuple<Task, CancellationTokenSource>>();
        /// <summary>
        /// Root paths as callers gave them, possibly with trailing separators; IsWatchedFolder
        /// trims those before comparing.
        /// </summary>
        private readonly HashSet<string> mWatchedFolders = new HashSet<string>();
        private readonly IObjectMap mObjectMap = new ObjectMap();
        private readonly IFileSystemChanges mFileSystemChanges = new FileSystemChanges();
        private readonly WindowsFileSystemWatcher mWatcher;
        private readonly BatchFileSystemChangesScheduler mScheduler;
        /// <summary>
        /// Cancelled once by StopAsync; its token is linked into every additional-data load and
        /// passed to the database's post-load file processing.
        /// </summary>
        private readonly CancellationTokenSource mStopSource = new CancellationTokenSource();
        /// <summary>
        /// Last issued object ID; changed only through Interlocked, so loaders running in parallel
        /// get distinct IDs.
        /// </summary>
        private long mLastID;
        /// <summary>
        /// True only between a successful UseDatabase and the next DoNotUseDatabase; UsedDatabaseBL
        /// reads it.
        /// </summary>
        private bool mUseDatabase;
        private bool mUnableToUseDatabase;
        private bool mIsStopping;
        /// <summary>
        /// Periodic client configuration refresh, created only when a database is connected in
        /// client mode.
        /// </summary>
        private TaskSheduler mClientConfigurationSheduler;

        /// <summary>
        /// Builds everything on the settings kept in the given file.
        /// </summary>
        public DataFramework(string _settings_file)
        {
            // One factory instance serves as all three factory interfaces, so every business
            // object below comes from the same factory.
            var factory = new BLClassFactory();
            BLClassFactory = factory;
            BLRoiClassFactory = factory;
            BLDoseStatisticsClassFactory = factory;

            Setup = new Setup(_settings_file);
            SetupDMFactory = new SetupDMFactory();
            SetupDM = new SetupDM();
            IsolineSetupDMFactory = new IsolineSetupDMFactory();
            IsolineSetupDM = IsolineSetupDMFactory.CreateIsolineSetup(new List<IIsolineDM>());
            DataFactory = new DataFactory();
            DataModel = new DataModel();

            SetupBL = factory.CreateSetupBL(Setup, SetupDMFactory, SetupDM);
            LicenseBL = factory.CreateLicenseBL(Setup);
            // The cached database component receives the framework itself; loaders reach it only
            // through UsedDatabaseBL, which stays null until UseDatabase connects.
            DatabaseBL = factory.CreateDbBLCached(this, MaxCacheSize);
            // FoldersBL gets its DatabaseBL later, set by UseDatabase and cleared by
            // DoNotUseDatabase.
            FoldersBL = factory.CreateFoldersBL(SetupBL, null);

            DoseDBL = factory.CreateDoseDBL(factory);
            PlanDBL = factory.CreatePlanDBL(DoseDBL, factory);
            PatientDBL = factory.CreatePatientDBL();
            ExportDBL = factory.CreateExportDBL();
            ImageDBL = factory.CreateImageDBL();
            SeriesDBL = factory.CreateSeriesDBL(this);
            StructuresetDBL = factory.CreateStructureSetDBL(factory.CreateRoiCalculationManager(factory));
            DatedBL = factory.CreateDatedBL();
            DoseStatiscticsBL = factory.CreateDoseStatisticsBL(StructuresetDBL, PlanDBL, new Histogram());

            // Each ID is an atomic increment of mLastID, so with no database the first ID is 1;
            // GeneratorID wraps the same function for the loaders.
            GenerateNewID = () => Interlocked.Increment(ref mLastID);
            GeneratorID = new GeneratorID(GenerateNewID);
            LoadingInformations = new LoadingInformations();
            AdditionalDataPopulatorAction = new ActionInfo();
            LoadingAction = new ActionInfo();

            // The watcher records file system changes into mFileSystemChanges, and the scheduler
            // reads them from there in batches for the change agent; a negative refresh timeout is
            // clamped to 0.
            mWatcher = new WindowsFileSystemWatcher(mFileSystemChanges);
            FileSystemChangeAgent = new FileSystemChangeAgent(this);
            mScheduler = new BatchFileSystemChangesScheduler(FileSystemChangeAgent, mFileSystemChanges, Math.Max(0, Setup.FolderRefreshTimeout));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties

        public ILoadingInformations LoadingInformations { get; }

        public IDatabaseBL DatabaseBL { get; }

        public IDataFactory DataFactory { get; }

        public IAction AdditionalDataPopulatorAction { get; }

        /// <summary>
        /// Progress of folder loading and of watched changes.
        /// </summary>
        public IAction LoadingAction { get; }

        public IDataModel DataModel { get; }

        public IIsolineSetupDM IsolineSetupDM { get; }

        public IPlanDBL PlanDBL { get; }

        public IPatientDBL PatientDBL { get; }

        public IExportDBL ExportDBL { get; }

        public IBLClassFactory BLClassFactory { get; }

        public IBLRoiClassFactory BLRoiClassFactory { get; }

        public IDoseStatisticsClassFactory BLDoseStatisticsClassFactory { get; }

        public IImageDBL ImageDBL { get; }

        public IDoseDBL DoseDBL { get; }

        public ISeriesDBL SeriesDBL { get; }

        public ISetupBL SetupBL { get; }

        public IStructuresetDBL StructuresetDBL { get; }

        public ISetupDM SetupDM { get; }

        public ISetupDMFactory SetupDMFactory { get; }

        public IIsolineSetupDMFactory IsolineSetupDMFactory { get; }

        public ILicenseBL LicenseBL { get; }

        public IDatedBL DatedBL { get; }

        public IDoseStatisticsBL DoseStatiscticsBL { get; }

        /// <summary>
        /// The watched folders' lock states.
        /// </summary>
        public IFoldersBL FoldersBL { get; }

        /// <summary>
        /// The persistent settings.
        /// </summary>
        public ISetup Setup { get; }

        public bool UnableToUseDatabase
        {
            get => mUnableToUseDatabase;
            private set => SetProperty(ref mUnableToUseDatabase, value, nameof(UnableToUseDatabase));
        }

        public bool IsStopping
        {
            get => mIsStopping;
            private set => SetProperty(ref mIsStopping, value, nameof(IsStopping));
        }

        /// <summary>
        /// Nothing resets the database here, so it stays false.
        /// </summary>
        public bool IsResetting { get; }

        public Func<long> GenerateNewID { get; }

        /// <summary>
        /// The database the loaders store into; null while no database is used.
        /// </summary>
        internal IDatabaseBL UsedDatabaseBL => mUseDatabase ? DatabaseBL : null;

        internal IGeneratorID GeneratorID { get; }

        internal IFileSystemChangeAgent FileSystemChangeAgent { get; }

        #endregion

        #region Database

        /// <summary>
        /// Connects to the database and switches the components to it; a refused connection or any
        /// exception ends in DoNotUseDatabase, sets UnableToUseDatabase to true and returns false.
        /// </summary>
        public bool UseDatabase(string _database_directory)
        {
            try
            {
                if (DatabaseBL.ConnectToDb(_database_directory))
                {
                    // Raises the counter to the database's highest stored ID so new IDs continue
                    // past stored ones: a counter of 40 with a database maximum of 120 becomes
                    // 120, and the next ID is 121; the Max keeps a higher counter from going back.
                    Interlocked.Exchange(ref mLastID, Math.Max(Interlocked.Read(ref mLastID), DatabaseBL.GetMaxObjectID()));
                    // From here on UsedDatabaseBL returns the database, so loads started after
                    // this point store into it.
                    mUseDatabase = true;
                    FoldersBL.DatabaseBL = DatabaseBL;
                    FileSystemChangeAgent.DatabaseBL = DatabaseBL;
                    UnableToUseDatabase = false;
                    // A server synchronizes folder configurations once; a client reads its
                    // configuration now and then on a timer of FolderRefreshTimeout seconds, at
                    // least one, so a timeout of 0 gives 1000 ms.
                    if (SetupBL.GetIsServer())
                    {
                        FoldersBL.SynchronizeConfigurations();
                    }
                    else
                    {
                        FoldersBL.UpdateClientConfiguration();
                        mClientConfigurationSheduler = new TaskSheduler(() => FoldersBL.UpdateClientConfiguration(), 1000 * Math.Max(1, Setup.FolderRefreshTimeout));
                    }
                    return true;
                }
            }
            catch (Exception exception)
            {
                // The exception is only logged; execution falls through to the failure path below.
                Log.LogManager.GetLogger().Warn(exception);
            }
            // Reached both after an exception and when ConnectToDb returns false.
            DoNotUseDatabase();
            UnableToUseDatabase = true;
            return false;
        }

        /// <summary>
        /// Detaches the database from the folders component and the change agent, stops any client
        /// refresh timer and makes UsedDatabaseBL null; DatabaseBL itself is disposed only in
        /// StopAsync.
        /// </summary>
        public void DoNotUseDatabase()
        {
            mUseDatabase = false;
            mClientConfigurationSheduler?.Stop();
            mClientConfigurationSheduler = null;
            FoldersBL.DatabaseBL = null;
            FileSystemChangeAgent.DatabaseBL = null;
        }

        #endregion

        #region Loading

        /// <summary>
        /// Returns the populator for a data model, creating it on first request; its finished
        /// events are wired to the folder lock update and to the database's post-load file
        /// processing.
        /// </summary>
        public DataModelPopulator GetDataModelPopulator(IDataModel _datamodel)
        {
            lock (mLock)
            {
                if (!mPopulators.TryGetValue(_datamodel, out DataModelPopulator populator))
                {
                    populator = new DataModelPopulator(_datamodel, _datamodel == DataModel ? mObjectMap : new ObjectMap());
                    populator.LoadingFromSingleFolderFinished += Populator_LoadingFromSingleFolderFinished;
                    populator.LoadingFromFoldersFinished += Populator_LoadingFromFoldersFinished;
                    mPopulators.Add(_datamodel, populator);
                }
                return populator;
            }
        }

        /// <summary>
        /// Removes the populator under the lock, then unhooks its events and blocks until its
        /// population is cancelled; the wait runs outside the lock, so other callers are not held
        /// up, and an unknown model is ignored.
        /// </summary>
        public void ReleaseDataModelPopulator(IDataModel _datamodel)
        {
            DataModelPopulator populator;
            lock (mLock)
            {
                if (!mPopulators.TryGetValue(_datamodel, out populator))
                {
                    return;
                }
                mPopulators.Remove(_datamodel);
            }
            populator.LoadingFromSingleFolderFinished -= Populator_LoadingFromSingleFolderFinished;
            populator.LoadingFromFoldersFinished -= Populator_LoadingFromFoldersFinished;
            populator.CancelPopulate().Wait();
        }

        public void AddDirectoriesToDataModelAsync(IEnumerable<string> _root_paths)
        {
            // The sequence is enumerated once into a list because it is used three times below.
            var paths = _root_paths.ToList();
            // Loading starts without being awaited; the database is passed only while one is in
            // use, otherwise null, and parallelism comes from the settings.
            GetDataModelPopulator(DataModel).StartPopulateFromFolders(new Directories(paths), LoadingAction, UsedDatabaseBL, GeneratorID, new FilePathCollector(),
                LoadingInformations, Setup.GetSourcesParallelMax(), Setup.GetFilesParallelDivider10());

            lock (mLock)
            {
                mWatchedFolders.UnionWith(paths);
            }
            mWatcher.AddFoldersToWatch(paths);
            // Watching begins after loading has started, and the scheduler is started on every
            // call.
            mScheduler.ListenerStart();
        }

        /// <summary>
        /// Only stops watching; data already loaded from these roots is not removed here.
        /// </summary>
        public void DoNotWatchFolders(IEnumerable<string> _root_paths)
        {
            var paths = _root_paths.ToList();
            lock (mLock)
            {
                mWatchedFolders.ExceptWith(paths);
            }
            mWatcher.RemoveFoldersToWatch(paths);
        }

        /// <summary>
        /// Loads the object's additional data (a structure set's contours) on the framework's
        /// data model; CancelAdditionalPopulationAndRelease stops it.
        /// </summary>
        public Task PopulateAdditionalData(IDataCommon _object)
        {
            // Linked to the stop token, so both StopAsync and CancelAdditionalPopulationAndRelease
            // can cancel this load.
            var source = CancellationTokenSource.CreateLinkedTokenSource(mStopSource.Token);
            // A new loader runs on a pool thread against the main data model and its shared object
            // map.
            var task = Task.Run(() => ((ILoader)new Loader()).LoadAdditionalData(_object, DataModel, AdditionalDataPopulatorAction, mObjectMap, source.Token));
            // Keyed by the object, so a later call for the same object replaces the stored entry.
            mAdditionalPopulations[_object] = Tuple.Create(task, source);
            return task;
        }

        /// <summary>
        /// Cancels and awaits the object's registered load, ignoring cancellation, and disposes its
        /// token source; the ROI reset below runs even when no load was registered.
        /// </summary>
        public async Task CancelAdditionalPopulationAndRelease(object _object)
        {
            if (mAdditionalPopulations.TryRemove(_object, out Tuple<Task, CancellationTokenSource> population))
            {
                population.Item2.Cancel();
                try
                {
                    // Awaiting lets the load finish before its token source is disposed;
                    // exceptions other than cancellation propagate to the caller.
                    await population.Item1;
                }
                catch (OperationCanceledException)
                {
                }
                population.Item2.Dispose();
            }
            // What PopulateAdditionalData loaded goes back to not loaded, so that the next population loads it again.
            IStructureSet structure_set = (_object as IStructureSet) ?? (_object as IPlan)?.StructureSet;
            // A plan is reset through its structure set; any other object, or a plan without a
            // structure set, resets nothing.
            foreach (ROI roi in structure_set?.ROIs.OfType<ROI>() ?? Enumerable.Empty<ROI>())
            {
                roi.ContoursInitialized = false;
            }
        }

        public IObjectMap GetObjectMap()
        {
            return mObjectMap;
        }

        /// <summary>
        /// Whether a folder is being watched.
        /// </summary>
        internal bool IsWatchedFolder(string _folder_path)
        {
            lock (mLock)
            {
                // Only the stored paths lose trailing separators, so a stored root ending in a
                // separator matches the same path without one; the comparison is ordinal and
                // case-sensitive.
                return mWatchedFolders.Any(folder => folder.TrimEnd(System.IO.Path.DirectorySeparatorChar) == _folder_path);
            }
        }

        private void Populator_LoadingFromSingleFolderFinished(object _sender, Usuals.EventTools.AddedEventArgs<string> _e)
        {
            // Reports one finished root to the folders component, which keeps the watched folders'
            // lock states.
            FoldersBL.FolderIsPopulated(_e.ObjectAdded);
        }

        private void Populator_LoadingFromFoldersFinished(object _sender, Usuals.EventTools.AddedEventArgs<IFilePathCollector> _e)
        {
            // When a database is in use, the collected file paths are handed to its
            // ProcessNotExistingFiles; stopping cancels this through the stop token.
            UsedDatabaseBL?.ProcessNotExistingFiles(_e.ObjectAdded, mStopSource.Token);
        }

        #endregion

        /// <summary>
        /// Stops loading, watching and the database.
        /// </summary>
        public async Task StopAsync()
        {
            // Loads are cancelled first, then watching and the scheduler stop, and only then is
            // the database detached and disposed, since loaders and the change agent write into
            // it.
            IsStopping = true;
            mStopSource.Cancel();

            // Snapshots taken under the lock, so the awaits below run without holding it.
            List<DataModelPopulator> populators;
            List<string> watched;
            lock (mLock)
            {
                populators = mPopulators.Values.ToList();
                watched = mWatchedFolders.ToList();
            }
            foreach (var populator in populators)
            {
                await populator.CancelPopulate();
            }
            // Keys are copied first because each call removes its own entry from the dictionary.
            foreach (var population in mAdditionalPopulations.Keys.ToList())
            {
                await CancelAdditionalPopulationAndRelease(population);
            }

            DoNotWatchFolders(watched);
            // ListenerStop runs on a pool thread, so the calling thread is not held while the
            // scheduler stops.
            await Task.Run(() => mScheduler.ListenerStop());
            mScheduler.Dispose();

            DoNotUseDatabase();
            DatabaseBL.Dispose();
        }

        /// <summary>
        /// Raises PropertyChanged only when the value changes, so setting the same value twice
        /// notifies once.
        /// </summary>
        private void SetProperty(ref bool _field, bool _value, string _name)
        {
            if (_field == _value)
            {
                return;
            }
            _field = _value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(_name));
        }
    }
}
