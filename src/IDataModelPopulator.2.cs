using DM;
using Pop;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BLCommon;
using Usuals.EventTools;

namespace BL {
    /// <summary>
    /// Contract for filling the data model from watched folders, explicit files or the database,
    /// with cancel and pause of a running population.
    /// </summary>
    public interface IDataModelPopulator {
        IObjectMap ObjectMap {
            get;
        }
        IDataModel DataModel {
            get;
        }

        /// <summary>
        /// Raised once population set up by this populator has finished initializing.
        /// </summary>
        event EventHandler<AddedEventArgs<DataModelPopulator>> InitializationFinished;

        /// <summary>
        /// The two integer limits bound parallelism: how many sources load at once and a divider
        /// applied to per-file parallelism.
        /// </summary>
        void StartPopulateFromFolders(IDirectories _directories, IAction _loading_action, IDatabaseBL _databaseBL , IGeneratorID _generator_id , IFilePathCollector _files_collector, ILoadingInformations _loading_informations, int _sources_paralel_max, int _file_paralel_divider);
        void PopulateFromFiles(IEnumerable<FilePath> _file_paths, IAction _action, IDatabaseBL _databaseBL, IGeneratorID _generator_id);
        /// <summary>
        /// Same inputs as the Start variant, plus a token so the caller can stop a long folder
        /// scan.
        /// </summary>
        void PopulateFromFolders(IDirectories _directories, IAction _action, System.Threading.CancellationToken _cancellation_token ,IDatabaseBL _databaseBL, IGeneratorID _generator_id, IFilePathCollector _files_collector, ILoadingInformations _loading_informations, int _sources_paralel_max, int _file_paralel_divider);
        /// <summary>
        /// Returns a task so callers can await the stop rather than assume it is immediate.
        /// </summary>
        Task CancelPopulate();
        Task PausePopulate();
        void StartPopulateAdditionalData(IDataCommon _object, IAction _action);
        void StartPopulateFromDataBase(IAction _action,IDatabaseBL _databaseBL, ILoadingInformations _loading_informations, IEnumerable<long> _object_ids);
    }
}
