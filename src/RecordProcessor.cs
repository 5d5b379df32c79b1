/*
 * Writes cached record actions to the database on a background worker task. The worker waits on
 * stop, trigger and flush signals with a five-second timeout. A trigger, a flush or a timeout
 * drains the cache through RecordCache.Recycle and applies each action in its own context and
 * transaction. Items handed back by a pass are pushed into the cache again through its public
 * methods. Adding an object writes or completes its object row, links it to patient and series
 * through DatabaseBLCommon, then records the file under its root folder unless it is already
 * there.
 */
using BLCommon;
using DM;
using Log;
using Pop;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Usuals.EventTools;

namespace BL {

    public partial class RecordProcessor : IRecordProcessor, IDisposable {
        /// <summary>
        /// Manual-reset, so once set it stays set: it ends the WaitAny loop, and every later
        /// per-item check in ProcessCacheOnDb sees it.
        /// </summary>
        ManualResetEvent WorkerStopSignal { get; } = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset and created signaled, so the worker runs one pass as soon as it starts;
        /// several triggers before the worker wakes collapse into one pass.
        /// </summary>
        AutoResetEvent WorkerTriggerSignal { get; } = new AutoResetEvent(true);

        /// <summary>
        /// Stays set until it is reset, by the worker after its flush pass and by Flush; while it
        /// is set, a per-item pass ends at its next item.
        /// </summary>
        ManualResetEvent WorkerFlushSignal { get; } = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset, so each set releases one waiting Flush call.
        /// </summary>
        AutoResetEvent WorkerFlushCompletedSignal { get; } = new AutoResetEvent(false);

        public RecordProcessor(IRecordCache _cache, IDBContextProvider _context_provider) {
            DBContextProvider = _context_provider;
            RecordCache = _cache;
            // Subscribes before the worker starts, so every record added from then on runs the
            // trigger check.
            RecordCache.RecordAdded += RecordCache_RecordAdded;

            if (Worker == null) {
                Worker = Task.Factory.StartNew(() => WorkerMain(RecordCache));
            }
        }

        /// <summary>
        /// Flushes first, then signals stop and blocks until the worker returns; setting Worker to
        /// null makes later Stop and Flush calls return at once.
        /// </summary>
        public void Stop() {
            if (Worker == null) return;
            Flush();
            WorkerStopSignal.Set();
            Worker.Wait();
            Worker.Dispose();
            Worker = null;
        }

        public void Flush() {
            if (Worker == null) return;

            // Recycle reopens the cache's size gate, releasing any blocked producers before Flush
            // starts waiting on the worker.
            RecordCache.Recycle();
            WorkerFlushSignal.Set();
            // Blocks until the worker finishes its flush case; the second Recycle reopens the gate
            // again for producers that filled the cache in the meantime.
            WorkerFlushCompletedSignal.WaitOne();
            RecordCache.Recycle();
            WorkerFlushSignal.Reset();
        }

        IRecordCache RecordCache { get; set; }
        Task Worker { get; set; }

        /// <summary>
        /// Cache size at which each added record sets the trigger signal.
        /// </summary>
        const int mLimitLength = 20;

        void WorkerMain(IRecordCache _cache) {
            const int mWaitTimeout = 5000;
            var handles = new WaitHandle[] { WorkerStopSignal, WorkerTriggerSignal, WorkerFlushSignal };

            int result;
            do {
                // WaitAny reports the lowest index among signaled handles, so stop (0) wins over
                // trigger (1) and flush (2) when several are set; the timeout makes the cache
                // drain at least every five seconds.
                result = WaitHandle.WaitAny(handles, mWaitTimeout);

                switch (result) {
                    case 1: {
                            ProcessCacheOnDb();
                            break;
                        }
                    case 2: {
                            ProcessCacheOnDb();
                            // Resetting before signaling completion keeps the next WaitAny from
                            // seeing the flush signal again and running a second flush pass.
                            WorkerFlushSignal.Reset();
                            WorkerFlushCompletedSignal.Set();
                            break;
                        }
                    case WaitHandle.WaitTimeout: {
                            ProcessCacheOnDb();
                            break;
                        }
                    default: //worker stop signal, do nothing so far...
                        break;
                }
            } while (result != 0);
        }

        void RecordCache_RecordAdded(object sender, AddedEventArgs<Object> e) {
            // Fires on each add once the cache holds 20 or more entries: the 19th add does not
            // trigger, while the 20th and every later one do until the worker drains the cache.
            if (RecordCache.Count >= mLimitLength) {
                WorkerTriggerSignal.Set();
            }
        }

        void ProcessCacheOnDb() {
            // Takes every entry cached so far; new records go into a fresh list in the cache while
            // the database pass runs.
            ICollection<Tuple<RecordElementAction, Object>> processing_cache = RecordCache.Recycle();

            // Each item handed back is added again through the cache method that matches its
            // action. This raises RecordAdded and passes through the cache's size gate like any
            // producer. Items whose payload does not match the action kind are not re-queued.
            foreach (Tuple<RecordElementAction, Object> item in ProcessCacheOnDb(processing_cache)) {
                switch (item.Item1) {
                    case RecordElementAction.AddObject: {
                            RecordCacheElement rce = item.Item2 as RecordCacheElement;
                            if (rce != null) {
                                RecordCache.InsertRecord(rce.DataObject, rce.FileInfo, rce.DcmInfo);
                            }
                            break;
                        }
                    case RecordElementAction.RemoveObjectAndFiles: {
                            UselessRecordElement ure = item.Item2 as UselessRecordElement;
                            if (ure != null) {
                                RecordCache.RemoveRecord(ure.ObjectID, ure.FileIDs);
                            }
                            break;
                        }
                    case RecordElementAction.RemoveRootFolder: {
                            UselessFolderRecordElement ufre = item.Item2 as UselessFolderRecordElement;
                            if (ufre != null) {
                                RecordCache.RemoveFolderRecord(ufre.FolderInfo);
                            }
                            break;
                        }
                }
            }
        }

        ICollection<Tuple<RecordElementAction, Object>> ProcessCacheOnDb(ICollection<Tuple<RecordElementAction, Object>> _cache) {
            // An empty batch returns at once, without logging or timing.
            if (_cache.Count == 0) {
                return new List<Tuple<RecordElementAction, Object>>();
            }

            LogManager.GetLogger().Info($"Inserting cached objects to DB. Number of records: {_cache.Count}");

            DateTime insertion_start_time = DateTime.UtcNow;

            ICollection<Tuple<RecordElementAction, Object>> not_inserted = new List<Tuple<RecordElementAction, Object>>();

            int i = 0;

            RecordCacheElement rce = null;

            // The outer try catches failures outside the per-item transaction, such as creating
            // the context or starting the transaction.
            try {
                foreach (Tuple<RecordElementAction, Object> item in _cache) {
                    // A stop hands back everything not yet processed, with the failures already
                    // collected in not_inserted.
                    if (WorkerStopSignal.WaitOne(0)) {
                        return _cache.Skip(i).Concat(not_inserted).ToList();
                    }

                    // A flush arriving mid-pass ends the pass at once and hands nothing back for
                    // re-queuing.
                    if (WorkerFlushSignal.WaitOne(0)) {
                        return new List<Tuple<RecordElementAction, Object>>();
                    }

                    // Every item gets its own context and transaction, so a failing item rolls
                    // back only its own changes and the rest of the batch goes on.
                    using (rtmedes_dbEntities ctx = DBContextProvider.GetNewWriteDataContext()) {
                        using (DbContextTransaction transaction = ctx.Database.BeginTransaction()) {
                            try {
                                switch (item.Item1) {
                                    case RecordElementAction.AddObject: {
                                            rce = item.Item2 as RecordCacheElement;
                                            // A payload that is not a RecordCacheElement throws
                                            // here and is handled like any other failure of the
                                            // item.
                                            InsertRecordToDb(rce.DataObject, rce.FileInfo, rce.DcmInfo, ctx);
                                            break;
                                        }
                                    case RecordElementAction.RemoveObjectAndFiles: {
                                            DatabaseBLCommon.DeleteFilesAndObjects(item.Item2 as UselessRecordElement, ctx);
                                            break;
                                        }
                                    case RecordElementAction.RemoveRootFolder: {
                                            DatabaseBLCommon.DeleteFolder(item.Item2 as UselessFolderRecordElement, ctx);
                                            break;
                                        }
                                    default:
                                        continue;
                                }
                                transaction.Commit();
                            }
                            catch (Exception ex) {
                                LogManager.GetLogger().Warn(ex);

                                // rce holds the last AddObject item, so it is named only when
                                // that item is the one that failed.
                                if (rce != null && item.Item2 == rce) {
                                    LogManager.GetLogger().Error($"Error processing source: {rce.FileInfo.Path.FullPath()}\nSee the details in the exception just logged.");
                                }

                                transaction.Rollback();
                                // The failed item is kept in not_inserted and counted among the
                                // failures in the summary.
                                not_inserted.Add(item);
                            }
                        }
                        // Counts items taken from the batch, failed ones included; Skip(i) in the
                        // stop path and the outer-failure path relies on this count.
                        ++i;
                    }
                }
            }
            catch (Exception ex) {
                LogManager.GetLogger().Warn(ex);
                // The item being handled when the exception escaped is included, since i had not
                // advanced. With 10 items and a failure opening the context for the fourth, i is
                // 3, so items 3 to 9 come back along with earlier failures.
                return _cache.Skip(i).Concat(not_inserted).ToList();
            }

            TimeSpan insertion_duration = DateTime.UtcNow - insertion_start_time;

            // The rate is successful items per second: 50 items with 2 failures over 4 seconds
            // logs 48 inserted, 2 failed and 12 rec/s.
            LogManager.GetLogger().Info($"Cached objects inserted.\nNumber of inserted records: {_cache.Count - not_inserted.Count}\nNumber of failed records: {not_inserted.Count}\nInsertion duration: {insertion_duration}\nInsertion rate (rec/s): {(_cache.Count - not_inserted.Count)/insertion_duration.TotalSeconds}");

            return new List<Tuple<RecordElementAction, Object>>();
        }

        void InsertRecordToDb(IDataCommon _data_object, FileProperties _fileInfo, DCMInfo? _dcm_info, rtmedes_dbEntities _context) {
            // Skips a data object that lacks an ObjectID, and needs a context; a null data object
            // still gets its file row, with no object ID.
            if ((_data_object != null && _data_object.ObjectID == null) || _context == null) {
                return;
            }

            long? object_id = null;

            if (_data_object != null) {
                // The object row is written first so that the file row can carry its ID.
                object_id = WriteDCMInfoToDb(_data_object, _dcm_info, _context);
            }

            WriteFileInfoToDb(_data_object, object_id, _fileInfo, _context);
        }

        long? WriteDCMInfoToDb(IDataCommon _data_object, DCMInfo? _dcm_info, rtmedes_dbEntities _context) {
            if ((_data_object != null && _data_object.ObjectID == null) || _context == null) return null;

            DbObject dbo = null;

            // The object is matched on SOP class UID and SOP instance UID together; without DCM
            // info nothing is looked up or created, and the method returns null.
            if (_dcm_info != null) {
                dbo = FindObjectInDb(_dcm_info.Value.sop_class_uid, _dcm_info.Value.sop_instance_uid, _context);
            }

            if (dbo != null) {
                if (_dcm_info != null) {
                    // An existing row keeps the values it has; only columns that are still null
                    // are filled from the DCM info.
                    if (dbo.SOPClassUID == null) dbo.SOPClassUID = _dcm_info.Value.sop_class_uid;
                    if (dbo.SOPInstanceUID == null) dbo.SOPInstanceUID = _dcm_info.Value.sop_instance_uid;
                    if (dbo.Modality == null) dbo.Modality = _dcm_info.Value.modality;
                    if (dbo.Data == null) dbo.Data = _dcm_info.Value.xml_data;
                }
                _context.SaveChanges();
            }
            else {
                if (_dcm_info != null) {
                    dbo = new DbObject {
                        SOPClassUID = _dcm_info.Value.sop_class_uid,
                        SOPInstanceUID = _dcm_info.Value.sop_instance_uid,
                        Modality = _dcm_info.Value.modality,
                        Data = _dcm_info.Value.xml_data
                    };
                }
                else {
                    return null;
                }

                _context.DbObjects.Add(dbo);
                // The new row is saved once before PopulateObject runs and again after its patient
                // and series IDs are set.
                _context.SaveChanges();

                PopulateObject(dbo, _data_object, out long? patient_id, out long? series_id ,_context);
                dbo.PatientID = patient_id;
                dbo.SeriesID = series_id;

                _context.SaveChanges();
            }
            // The ID of the matched or newly created object row.
            return dbo.ID;
        }

        void PopulateObject(DbObject _db_object, IDataCommon _data_object, out long? _patient_id, out long? _series_id ,rtmedes_dbEntities _context) {
            _patient_id = null;
            _series_id = null;

            if (_db_object == null) return;
            // The object type comes from the stored modality, and each kind goes to its own
            // DatabaseBLCommon handler. The data object is cast with as, so one of another type
            // reaches the handler as null. A type with no handler leaves both IDs null.
            ObjectType type = XmlDicomCommon.GetObjectType(_db_object.Modality);

            switch (type) {
                case ObjectType.Image:
                    DatabaseBLCommon.ProcessImage(_db_object, _data_object as IImage, out _patient_id, out _series_id, _context);
                    break;
                case ObjectType.Dose:
                    DatabaseBLCommon.ProcessDose(_db_object, _data_object as IDose, out _patient_id, out _series_id, _context);
                    break;
                case ObjectType.Plan:
                    DatabaseBLCommon.ProcessPlan(_db_object, _data_object as IPlan, out _patient_id, out _series_id, _context);
                    break;
                case ObjectType.RTImage:
                    DatabaseBLCommon.ProcessRTImage(_db_object, _data_object as IRTImage, out _patient_id, out _series_id, _context);
                    break;
                default:
                    if (type == ObjectType.StructureSet)
                        DatabaseBLCommon.ProcessStructureSet(_db_object, _data_object as IStructureSet, out _patient_id, out _series_id, _context);
                    break;
            }
        }

        void WriteFileInfoToDb(IDataCommon _data_object, long? _object_id, FileProperties _fileInfo, rtmedes_dbEntities _context) {
            if ((_data_object != null && _data_object.ObjectID == null) || _context == null) {
                return;
            }

            long folderId;
            // A file already recorded under the same root folder and relative path is not added
            // again; otherwise the folder ID found by the check is used for the new row.
            if (ExistsFileInDb(_fileInfo, out folderId, _context)) {
                return;
            }

            int? parent_file = null;

            // ParentFile is always null here; DateTime holds the file's modification time and
            // RealTimeStamp the UTC time of insertion.
            DbFile dbf = new DbFile {
                Path = _fileInfo.Path.Relative,
                DateTime = _fileInfo.ModifiedAt,
                Size = _fileInfo.Size,
                Checksum = _fileInfo.CheckSum,
                ObjectId = _object_id,
                ParentFile = parent_file,
                RealTimeStamp = DateTime.UtcNow,
                RootFolderID = folderId
            };

            _context.DbFiles.Add(dbf);
            _context.SaveChanges();
        }

        long GetFolderID(String _Path, rtmedes_dbEntities _context) {
            // Matches the stored path hash and then the exact path, so two paths with equal hashes
            // are still told apart; returns 0 when no folder matches.
            return _context.DbFolders.Where(folder => rtmedes_dbEntities.ChecksumString(_Path) == folder.PathHash && _Path == folder.Path)
                                                   .Select(folder => folder.ID).FirstOrDefault();
        }

        Boolean ExistsFileInDb(FileProperties _file_properties, out long _oFolderId, rtmedes_dbEntities _context) {
            // Without a context the folder ID is -1 and the file counts as absent.
            if (_context == null) {
                _oFolderId = -1;
                return false;
            }

            long FolderId = GetFolderID(_file_properties.Path.Root, _context);
            // Uses the same hash-then-exact-path match as GetFolderID, limited to files under that
            // root folder ID.
            Boolean result = _context.DbFiles.Where(file => (file.RootFolderID == FolderId && rtmedes_dbEntities.ChecksumString(_file_properties.Path.Relative) == file.PathHash &&
                                                             _file_properties.Path.Relative == file.Path)
                                                   ).Any();
            _oFolderId = FolderId;
            return result;
        }

        DbObject FindObjectInDb(String SOPClassUID, String SOPInstanceUID, rtmedes_dbEntities _context) {
            // Returns the first row whose two UIDs both match, or null.
            return _context.DbObjects.Where(obj => obj.SOPClassUID == SOPClassUID && obj.SOPInstanceUID == SOPInstanceUID)
                                     .FirstOrDefault();
        }

        #region IDisposable
        IDBContextProvider DBContextProvider { get; }

        /// <summary>
        /// Keeps the disposal steps from running twice.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                // Signals stop even on the finalizer path; the worker task is waited for and
                // disposed only when called from Dispose.
                WorkerStopSignal.Set();

                if (disposing) {
                    if (Worker != null) {
                        Worker.Wait();
                        Worker.Dispose();
                    }
                }

                disposedValue = true;
            }
        }
        ~RecordProcessor() {
            Dispose(false);
        }

        public void Dispose() {
            // Unlike Stop, no flush runs first; a pass in progress ends at its next item and hands
            // its remaining items back to the cache before the worker exits.
            Dispose(true);
        }
        #endregion
    }
}
