using System;
using System.Collections.Generic;
using System.Threading;
using BLCommon;
using DM;
using Usuals.EventTools;

namespace Pop
{
    /// <summary>
    /// Loads the objects recorded in the database into a data model. Without a database there is nothing to load.
    /// Reading the records is the database part's (IDatabaseBL offers no reads yet).
    /// </summary>
    public class DataBaseLoader
    {
        public DataBaseLoader(IDataModel _data_model, IAction _action, IObjectMap _object_map, IDatabaseBL _databaseBL, CancellationToken _cancellation_token, ILoadingInformations _loading_informations)
        {
            DataModel = _data_model;
            Action = _action;
            ObjectMap = _object_map;
            DatabaseBL = _databaseBL;
            CancellationToken = _cancellation_token;
            LoadingInformations = _loading_informations;
        }

        /// <summary>
        /// Raised when a load has finished.
        /// </summary>
        public event EventHandler<AddedEventArgs<DataBaseLoader>> LoadingFinished;

        /// <summary>
        /// Loads every recorded object.
        /// </summary>
        public void Load()
        {
            Load(null);
        }

        /// <summary>
        /// Loads the recorded objects with the IDs given (all when null).
        /// </summary>
        public void Load(IEnumerable<long> _object_ids)
        {
            CancellationToken.ThrowIfCancellationRequested();
            if (DatabaseBL != null)
            {
                throw new NotSupportedException("Reading objects from the database is not available: IDatabaseBL offers no reads.");
            }
            Log.LogManager.GetLogger().Info("No database: nothing to load from it.");
            LoadingFinished?.Invoke(this, new AddedEventArgs<DataBaseLoader>(this));
        }

        private IDataModel DataModel { get; }

        private IAction Action { get; }

        private IObjectMap ObjectMap { get; }

        private IDatabaseBL DatabaseBL { get; }

        private CancellationToken CancellationToken { get; }

        private ILoadingInformations LoadingInformations { get; }
    }
}
