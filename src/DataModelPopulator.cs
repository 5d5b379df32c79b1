/*
 * Fills a shared data model with DICOM data from folders, individual files or the database, either
 * synchronously or on one background task held in PopulateTask. The Start methods take a token
 * from the current cancellation source and wrap the synchronous load in a task. CancelPopulate
 * cancels that source and awaits the task; PausePopulate does the same but marks the populator
 * paused, so the next folder or database start creates a fresh source. After a plain cancel the
 * source stays cancelled, so later Start calls do nothing. Folder, file and database loads report
 * completion through events.
 */
using BLCommon;
using DM;
using Pop;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Usuals;
using Usuals.EventTools;

namespace BL
{
  public class DataModelPopulator : IDataModelPopulator
  {
    public DataModelPopulator(IDataModel _data_model, IObjectMap _object_map)
    {
      DataModel = _data_model;
      ObjectMap = _object_map;
      // A source exists from construction, so Start and Cancel calls can use it before any pause
      // has happened.
      InitializeCancellationTokenSource();
    }

    public IObjectMap ObjectMap { get; private set; }

    public IDataModel DataModel { get; private set; }

    public event EventHandler<AddedEventArgs<DataModelPopulator>> InitializationFinished;

    public event EventHandler<AddedEventArgs<IFilePathCollector>> LoadingFromFoldersFinished;

    public event EventHandler<AddedEventArgs<string>> LoadingFromSingleFolderFinished;

    /// <summary>
    /// Method loads DICOM data from selected folders into <see cref="DataModel"/>
    /// </summary>
    /// <param name="_directories"></param>
    /// <param name="_action"></param>
    /// <param name="_cancellation_token"></param>
    /// <param name="_sources_paralel_max">Number of Loading tasks in one round. If it's 0 or exception occurs, loading tasks are executed in a sequence.</param>
    /// <param name="_file_paralel_divider">Number which specifies how many tasks are created for one set of data typically described by one Dose in Rtdose file. </param>
    public void PopulateFromFolders(IDirectories _directories, IAction _action, CancellationToken _cancellation_token, IDatabaseBL _databaseBL, IGeneratorID _generator_id,IFilePathCollector _files_collector, ILoadingInformations _loading_informations, int _sources_paralel_max, int _file_paralel_divider)
    {
      Loader dicom_loader = new Loader();
      IDataModel data_model = DataModel;
      IObjectMap obj_map = ObjectMap;

      Stopwatch stopWatch = new Stopwatch();
      stopWatch.Start();

      Logger?.Info("Loading from folders starts");

      if (_action != null)
      {
        _action.TaskInProgress = true;
        _action.ProgressMax = 0;
        _action.ProgressState = 0;
      }

      // Loading from Directories

      // Paralel execution 

        var paralelOptions = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, _sources_paralel_max) };

      // A cancelled or failed load still ends here, but without its partial file list.
      bool completed = false;
      // A cancelled token or a failing loader ends the ForEach with an exception. The finally
      // still clears TaskInProgress and raises LoadingFromFoldersFinished with a null collector,
      // because completed stays false. The exception then reaches the caller, or faults the task
      // when started from StartPopulateFromFolders.
      try
      {
        // MaxDegreeOfParallelism is at least 1. A value of 0 gives 1, so folders load one after
        // another, while 4 lets up to four folders load at once. All of them share the same
        // loader, model and object map.
        Parallel.ForEach(_directories.ListedDirectories, paralelOptions, directory =>
        {
          // The token is checked once before each folder starts. A folder already loading only
          // sees cancellation through the token handed to the loader.
          if (_cancellation_token.IsCancellationRequested)   { _cancellation_token.ThrowIfCancellationRequested(); }
          dicom_loader.LoadDICOMFromFolder(directory, data_model, _action, obj_map, _cancellation_token, _databaseBL, _generator_id ,_files_collector, _loading_informations, _file_paralel_divider);

          // Raised for each folder on the worker thread that loaded it, so with parallelism above
          // 1 handlers can run concurrently.
          NotifyLoadingFromSingleFolderFinished(directory.RootDirectory);
        });
        completed = true;
      }
      finally
      {
        if (_action != null)
        {
          _action.TaskInProgress = false;
        }

        stopWatch.Stop();
        Logger?.Info("Loading from folders stops; Elapsed time: ", stopWatch.Elapsed);
        NotifyLoadingFromFoldersFinished(completed ? _files_collector : null);
      }
    }

    /// <summary>
    /// Unlike the other loads, it leaves ProgressState alone and raises no finished event.
    /// </summary>
    private void PopulateAdditionalData(IDataCommon _object, IAction _action, CancellationToken _cancellation_token)
    {
      Loader dicom_loader = new Loader();

      if (_action != null)
      {
        _action.TaskInProgress = true;
        _action.ProgressMax = 0;
      }

      ((ILoader) dicom_loader).LoadAdditionalData(_object, DataModel, _action, ObjectMap, _cancellation_token);

      if (_action != null)
      {
        _action.TaskInProgress = false;
      }
    }

    public void StartPopulateAdditionalData(IDataCommon _object, IAction _action)
    {
      CancellationToken token = PopulateCancellationTokenSource.Token;
      // A task created with an already cancelled token starts out Canceled, which the check below
      // catches; calling Start on it would throw.
      PopulateTask = new Task(() => PopulateAdditionalData(_object, _action, token), token);

      if (PopulateTask.Status == TaskStatus.Canceled)
      {
        return;
      }

      PopulateTask.Start();
    }

    public void StartPopulateFromFolders(IDirectories _directories, IAction _action, IDatabaseBL _databaseBL, IGeneratorID _generator_id  ,IFilePathCollector _files_collector, ILoadingInformations _loading_informations, int _sources_paralel_max, int _file_paralel_divider)
    {
      // A pause left the old source cancelled, so a fresh one lets this start run.
      if (IsPaused)
      {
        InitializeCancellationTokenSource();
        IsPaused = false;
      }

      CancellationToken token = PopulateCancellationTokenSource.Token;

      // A token that is still cancelled here means CancelPopulate ran without a pause, so the
      // start is ignored.
      if (token.IsCancellationRequested)
      {
        return;
      }

      // The token is captured once and passed both to the task and into the load, so this run
      // stays tied to the source that was current when it started, even if a later start replaces
      // it.
      PopulateTask = new Task(() => PopulateFromFolders(_directories, _action, token, _databaseBL, _generator_id, _files_collector, _loading_informations, _sources_paralel_max, _file_paralel_divider), token);

      if (PopulateTask.Status == TaskStatus.Canceled)
      {
        return;
      }

      PopulateTask.Start();
    }


    /// <summary>
    /// Like StartPopulateFromFolders: resumes after a pause and does nothing after a cancel.
    /// </summary>
    public void StartPopulateFromDataBase(IAction _action, IDatabaseBL _databaseBL, ILoadingInformations _loading_informations, System.Collections.Generic.IEnumerable<long> _object_ids)
    {
      if (IsPaused)
      {
        InitializeCancellationTokenSource();
        IsPaused = false;
      }

      CancellationToken token = PopulateCancellationTokenSource.Token;

      if (token.IsCancellationRequested)
      {
        return;
      }

      PopulateTask = new Task(() => PopulateFromDataBase(_action, token, _databaseBL, _loading_informations, _object_ids), token);

      PopulateTask.Start();
    }

    /// <summary>
    /// Simple load of database data to empty datamodel
    /// </summary>
    /// <param name="_action"></param>
    /// <param name="_cancellation_token"></param>
    public void PopulateFromDataBase(IAction _action, CancellationToken _cancellation_token, IDatabaseBL _databaseBL, ILoadingInformations _loading_informations, System.Collections.Generic.IEnumerable<long> _object_ids = null)
    {
      // InitializationFinished is raised from the loader's LoadingFinished handler, not at the end
      // of this method, so it fires only if the loader raises that event.
      DataBaseLoader database_loader = new DataBaseLoader(DataModel, _action, ObjectMap, _databaseBL, _cancellation_token, _loading_informations);
      database_loader.LoadingFinished += Database_LoadingFinished;

      Stopwatch stopWatch = new Stopwatch();
      stopWatch.Start();

      Logger?.Info("Initialization from database starts");

      if (_action != null)
      {
        _action.TaskInProgress = true;
        _action.ProgressMax = 0;
        _action.ProgressState = 0;
      }

      // A null id list calls the parameterless Load; any list, even an empty one, goes to the
      // overload that takes ids.
      if (_object_ids == null)
      {
        database_loader.Load();
      }
      else
      {
        database_loader.Load(_object_ids);
      }

      if (_action != null)
      {
        _action.TaskInProgress = false;
      }

      stopWatch.Stop();
      Logger?.Info("Initialization from database stops; Elapsed time: ", stopWatch.Elapsed);
    }

    public void PopulateFromFiles(System.Collections.Generic.IEnumerable<FilePath> _file_paths, IAction _action, IDatabaseBL _databaseBL, IGeneratorID _generator_id)
    {
      Loader dicom_loader = new Loader();
      IDataModel data_model = DataModel;
      IObjectMap obj_map = ObjectMap;
      
      Stopwatch stopWatch = new Stopwatch();
      stopWatch.Start();

      Logger?.Info("Loading from files starts");

      if (_action != null)
      {
        _action.TaskInProgress = true;
        _action.ProgressMax = 0;
        _action.ProgressState = 0;
      }

      // Runs with CancellationToken.None, so CancelPopulate cannot stop it. It ends by raising
      // InitializationFinished.
      dicom_loader.LoadDICOMFromIndividualFiles(_file_paths, data_model, _action, obj_map, CancellationToken.None, _databaseBL, _generator_id);

      if (_action != null)
      {
        _action.TaskInProgress = false;
      }

      stopWatch.Stop();
      Logger?.Info("Loading from files stops; Elapsed time: ", stopWatch.Elapsed);
      NotifyInitializationFinished();
    }

    public async Task CancelPopulate()
    {
      // Cancelling before any status check means a run between folders stops before its next
      // folder.
      PopulateCancellationTokenSource.Cancel();

      if (PopulateTask == null || PopulateTask.Status == TaskStatus.Faulted || PopulateTask.Status == TaskStatus.Canceled || PopulateTask.Status == TaskStatus.RanToCompletion)
      {
        return;
      }

      try
      {
        // Awaiting rethrows the cancellation or loader exception. It is only logged, so
        // CancelPopulate itself completes normally.
        await PopulateTask;
      }
      catch (Exception ex)
      {
        Log.LogManager.GetLogger().Info(ex);
      }
      finally
      {
        PopulateTask.Dispose();
      }
    }

    public async Task PausePopulate()
    {
      // The flag is set before cancelling, so the next folder or database start replaces the
      // cancelled source instead of returning.
      IsPaused = true;
      await CancelPopulate();
    }

    private bool IsPaused { get; set; }

    private void Database_LoadingFinished(object sender, AddedEventArgs<DataBaseLoader> e)
    {
      DataBaseLoader loader = sender as DataBaseLoader;
      if (loader != null)
      {
        // The handler detaches itself, since each database load creates a new loader.
        loader.LoadingFinished -= Database_LoadingFinished;
      }
      NotifyInitializationFinished();
    }

    private void NotifyInitializationFinished()
    {
      InitializationFinished?.Invoke(this, new AddedEventArgs<DataModelPopulator>(this));
    }

    private void NotifyLoadingFromFoldersFinished(IFilePathCollector _files_collector)
    {
      LoadingFromFoldersFinished?.Invoke(this, new AddedEventArgs<IFilePathCollector>(_files_collector));
    }

    private void NotifyLoadingFromSingleFolderFinished(string _folder_path)
    {
      LoadingFromSingleFolderFinished?.Invoke(this, new AddedEventArgs<string>(_folder_path));
    }

    private void InitializeCancellationTokenSource()
    {
      PopulateCancellationTokenSource = new CancellationTokenSource();
    }

    private Task                  PopulateTask                 { get; set; }
    private CancellationTokenSource PopulateCancellationTokenSource { get; set; }

    private Log.ILogger Logger { get; } = Log.LogManager.GetLogger();
  }
}
