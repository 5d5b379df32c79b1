using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BLCommon;
using DM;
using Usuals.EventTools;

namespace Pop
{
    /// <summary>
    /// Loads the objects recorded in the database into a data model: each stored data set (Objects.Data) is built by the
    /// loader's own code, as its file would be, with the object's database ID and its stored files as sources.
    /// Without a connected database there is nothing to load.
    /// </summary>
    public class DataBaseLoader
    {
        /// <summary>
        /// The modalities loaded after the images, in this order.
        /// </summary>
        private static readonly string[] mRTModalities = { "RTSTRUCT", "RTPLAN", "RTDOSE", "RTIMAGE" };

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
        /// Loads the recorded objects with the IDs given (all when null). Throws OperationCanceledException when cancelled.
        /// </summary>
        public void Load(IEnumerable<long> _object_ids)
        {
            CancellationToken.ThrowIfCancellationRequested();
            using (rtmedes_dbEntities db_context = DatabaseBL != null && DatabaseBL.DbConnectionInitialized ? DatabaseBL.GetNewReaderDataContext() : null)
            {
                if (db_context == null)
                {
                    Log.LogManager.GetLogger().Info("No database: nothing to load from it.");
                }
                else
                {
                    IEnumerable<DbObject> objects = _object_ids == null
                        ? DatabaseBL.GetObjectsForOtherModalities(mRTModalities, db_context)
                            .Concat(mRTModalities.SelectMany(modality => DatabaseBL.GetObjectsByModality(modality, db_context)))
                        : DatabaseBL.GetObjectsByObjectID(_object_ids.ToList(), db_context);
                    var loader = new Loader();
                    foreach (DbObject db_object in objects)
                    {
                        CancellationToken.ThrowIfCancellationRequested();
                        AddObject(loader, db_object);
                    }
                }
            }
            LoadingFinished?.Invoke(this, new AddedEventArgs<DataBaseLoader>(this));
        }

        /// <summary>
        /// Builds a stored object from its data set once per stored file (the first builds it, the others add their
        /// file to its sources). An object without data or without a file under a stored folder is skipped.
        /// </summary>
        private void AddObject(Loader _loader, DbObject _db_object)
        {
            List<string> paths = (_db_object.Files ?? new DbFile[0])
                .Where(file => file.Folder != null)
                .Select(file => System.IO.Path.GetFullPath(new FilePath(file.Folder.Path, file.Path).FullPath()))
                .ToList();
            if (_db_object.Data == null || paths.Count == 0)
            {
                Log.LogManager.GetLogger().Info("Skipped stored object " + _db_object.ID + ": no data or no file.");
                return;
            }
            IDatasetSource dataset = XmlDatasetSource.Parse(_db_object.Data);
            lock (ObjectMap.SyncRoot)
            {
                foreach (string path in paths)
                {
                    _loader.AddDataset(dataset, path, DataModel, ObjectMap, null, _db_object.ID);
                }
            }
        }

        private IDataModel DataModel { get; }

        private IAction Action { get; }

        private IObjectMap ObjectMap { get; }

        private IDatabaseBL DatabaseBL { get; }

        private CancellationToken CancellationToken { get; }

        private ILoadingInformations LoadingInformations { get; }
    }
}
