using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using BLCommon;
using DM;
using Pop;

namespace BL
{
    /// <summary>
    /// Keeps datamodel graph.
    /// Takes care of additional data and graph consistency.
    /// Deletes unused objects
    /// </summary>
    public interface IDataFramework
    {
        /// <summary>
        /// Information about the loading that is in progress.
        /// </summary>
        ILoadingInformations LoadingInformations { get; }
        IDatabaseBL DatabaseBL { get; }
        IDataFactory DataFactory { get; }
        /// <summary>
        /// Action that fills in additional data on objects.
        /// </summary>
        IAction AdditionalDataPopulatorAction { get; }
        IDataModel DataModel { get; }

        #region Isoline Setup
        IIsolineSetupDM IsolineSetupDM { get; }
        #endregion

        IPlanDBL PlanDBL { get; }
        IPatientDBL PatientDBL { get; }
        IExportDBL ExportDBL { get; }        
        IBLClassFactory BLClassFactory { get; }
        IBLRoiClassFactory BLRoiClassFactory { get; }
        IDoseStatisticsClassFactory BLDoseStatisticsClassFactory { get; }
        IImageDBL ImageDBL { get; }
        IDoseDBL DoseDBL { get; }
        ISeriesDBL SeriesDBL { get; }
        ISetupBL SetupBL { get; }
        IStructuresetDBL StructuresetDBL { get; }
        ISetupDM SetupDM { get; }
        ISetupDMFactory SetupDMFactory { get; }
        IIsolineSetupDMFactory IsolineSetupDMFactory { get; }
        ILicenseBL LicenseBL { get; }
        IDatedBL DatedBL { get; }
        IDoseStatisticsBL DoseStatiscticsBL { get; }

        /// <summary>
        /// Do not watch the folders
        /// </summary>
        /// <param name="_root_paths"></param>
        void DoNotWatchFolders(IEnumerable<string> _root_paths);

        /// <summary>
        /// Is true if database is not available
        /// </summary>
        bool UnableToUseDatabase { get; }
        /// <summary>
        /// True if the system is shutting down
        /// </summary>
        bool IsStopping { get; }

        /// <summary>
        /// It true if the system is resetting
        /// </summary>
        bool IsResetting { get; }

        /// <summary>
        /// Provide unique value
        /// </summary>
        System.Func<long> GenerateNewID { get; }
        
        /// <summary>
        /// Raised when a property of the framework changes.
        /// </summary>
        event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Do populate data and release it in future 
        /// </summary>
        /// <param name="_datamodel"></param>
        /// <returns></returns>
        void ReleaseDataModelPopulator(IDataModel _datamodel);
        /// <summary>
        /// Gets the populator for a data model. Pair it with ReleaseDataModelPopulator.
        /// </summary>
        DataModelPopulator GetDataModelPopulator(IDataModel _datamodel);

        /// <summary>
        /// Uses databse in local folder
        /// </summary>
        /// <param name="_database_directory"></param>
        /// <returns>true if success</returns>
        bool UseDatabase(string _database_directory);
        /// <summary>
        /// Do not use database
        /// </summary>
        void DoNotUseDatabase();

        /// <summary>
        /// Add the files from the root directories to the datamodel at startup
        /// </summary>
        /// <param name="_root_paths"></param>
        void AddDirectoriesToDataModelAsync(IEnumerable<string> _root_paths);

        /// <summary>
        /// Stop and save
        /// </summary>
        /// <returns></returns>
        Task StopAsync();

        /// <summary>
        /// cancel populate and release the object
        /// </summary>
        /// <param name="_object"></param>
        /// <returns></returns>
        Task CancelAdditionalPopulationAndRelease(object _object);

        /// <summary>
        /// populates additional data on a DM object which is in the memory already (but is not fully populated) 
        /// </summary>       
        /// <param name="_object"></param>
        /// <returns></returns>
        Task PopulateAdditionalData(IDataCommon _object);


        /// <summary>
        /// Gets the map of objects.
        /// </summary>
        IObjectMap GetObjectMap();
    }

}
