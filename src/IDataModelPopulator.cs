using BLCommon;
using DM;
using Pop;

namespace BL
  {
  /// <summary>
  /// Loads DICOM data into the shared data model and raises events when loading finishes.
  /// Contract for filling the data model from watched folders, explicit files or the database,
  /// with cancel and pause of a running population.
  /// </summary>
  public interface IDataModelPopulator {
    IObjectMap ObjectMap { get; }
    IDataModel DataModel { get; }
    
    /// <summary>
    /// Runs synchronously; the Start methods run the same work on a background task.
    /// Same inputs as the Start variant, plus a token so the caller can stop a long folder
    /// scan.
    /// </summary>
    void         PopulateFromFolders(IDirectories _directories, IAction action, System.Threading.CancellationToken _cancellation_token, IDatabaseBL _databaseBL, IGeneratorID _generator_id, IFilePathCollector _files_collector, ILoadingInformations loading_informations, int sources_paralel_max, int file_paralel_divider);
    void         PopulateFromFiles(System.Collections.Generic.IEnumerable<FilePath> _file_paths, IAction _action, IDatabaseBL _databaseBL, IGeneratorID _generator_id);
    void         PopulateFromDataBase(IAction action, System.Threading.CancellationToken cancellation_token, IDatabaseBL _databaseBL, ILoadingInformations _loading_informations, System.Collections.Generic.IEnumerable<long> _object_ids = null);
    
    void         StartPopulateFromDataBase(IAction action, IDatabaseBL _databaseBL, ILoadingInformations _loading_informations, System.Collections.Generic.IEnumerable<long> _object_ids);
    /// <summary>
    /// The two integer limits bound parallelism: how many sources load at once and a divider
    /// applied to per-file parallelism.
    /// </summary>
    void         StartPopulateFromFolders(IDirectories _directories, IAction action, IDatabaseBL _databaseBL, IGeneratorID _generator_id, IFilePathCollector _files_collector, ILoadingInformations _loading_informations, int sources_paralel_max, int file_paralel_divider);

    void         StartPopulateAdditionalData(IDataCommon _object, IAction action);
    /// <summary>
    /// Returns a task so callers can await the stop rather than assume it is immediate.
    /// </summary>
    System.Threading.Tasks.Task CancelPopulate();
    /// <summary>
    /// Cancels like CancelPopulate, but marks the populator so folder loading can start again.
    /// </summary>
    System.Threading.Tasks.Task PausePopulate();
    /// <summary>
    /// Raised once population set up by this populator has finished initializing.
    /// </summary>
    event System.EventHandler<Usuals.EventTools.AddedEventArgs<DataModelPopulator>> InitializationFinished;
    event System.EventHandler<Usuals.EventTools.AddedEventArgs<IFilePathCollector>> LoadingFromFoldersFinished;
    event System.EventHandler<Usuals.EventTools.AddedEventArgs<string>> LoadingFromSingleFolderFinished;
  }
}
