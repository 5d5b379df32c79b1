/*
 * Buffers pending database actions, each an action kind paired with its record, for a consumer
 * that takes the whole buffer at once. Producers append through the three record methods, and
 * RecordAdded fires for each append. Recycle hands over the filled list and starts a new one. A
 * manual-reset gate provides back-pressure: once the list is larger than the configured maximum,
 * the next producer closes the gate and producers wait until Recycle reopens it.
 */
using BLCommon;
using DM;
using System;
using System.Collections.Generic;
using Usuals.EventTools;
using System.Threading;
using Log;

namespace BL {
    public class RecordCache : IRecordCache {
        List<Tuple<RecordElementAction, Object>> mCache = new List<Tuple<RecordElementAction, object>>();
        Object mCacheLock = new Object();

        /// <summary>
        /// Starts open (signaled); it is closed only by producers that find the list over the limit
        /// and reopened only by Recycle.
        /// </summary>
        ManualResetEvent WorkerStopSignal { get; } = new ManualResetEvent(true);

        public RecordCache(int _max_cache_size) {
            MaxCacheSize = _max_cache_size;
        }

        public int Count {
            get {
                lock (mCacheLock) {
                    return mCache.Count;
                }
            }
        }

        public event EventHandler<AddedEventArgs<Object>> RecordAdded;

        public void InsertRecord(IDataCommon _data_object, FileProperties _fileInfo, DCMInfo? _dcmInfo) {
            lock (mCacheLock) {
                // The check and the wait are separate steps, so several producers can pass before
                // the gate closes. With a maximum of 100, a call that sees 100 entries still adds
                // a 101st, and the next call closes the gate.
                if (mCache.Count > MaxCacheSize) {
                    WorkerStopSignal.Reset();
                }
            }

            WorkerStopSignal.WaitOne();

            lock (mCacheLock) {
                var el = new RecordCacheElement(_data_object, _fileInfo, _dcmInfo);
                mCache.Add(new Tuple<RecordElementAction, Object>(RecordElementAction.AddObject, el));
                // Raised while mCacheLock is held, so handlers run under the lock; the lock is
                // reentrant for the same thread, so a handler may still read Count.
                NotifyRecordAdded(el);
            }
        }

        public void RemoveRecord(long? _object_id, IList<long> _file_ids) {
            lock (mCacheLock) {
                if (mCache.Count > MaxCacheSize) {
                    WorkerStopSignal.Reset();
                }
            }

            WorkerStopSignal.WaitOne();

            lock (mCacheLock) {
                var el = new UselessRecordElement(_object_id, _file_ids);
                mCache.Add(new Tuple<RecordElementAction, Object>(RecordElementAction.RemoveObjectAndFiles, el));
                NotifyRecordAdded(el);
            }
        }

        public void RemoveFolderRecord(FolderInfo _folder_info) {
            lock (mCacheLock) {
                if (mCache.Count > MaxCacheSize) {
                    WorkerStopSignal.Reset();
                }
            }

            WorkerStopSignal.WaitOne();

            lock (mCacheLock) {
                var el = new UselessFolderRecordElement(_folder_info);
                mCache.Add(new Tuple<RecordElementAction, Object>(RecordElementAction.RemoveRootFolder, el));
                NotifyRecordAdded(el);
            }
        }

        /// <summary>
        /// Returns the existing list itself and replaces it, so the caller owns the returned
        /// entries; reopening the gate inside the same lock releases any blocked producers.
        /// </summary>
        public ICollection<Tuple<RecordElementAction, Object>> Recycle() {

                    List<Tuple<RecordElementAction, Object>> result = null;

            lock (mCacheLock) {
                result = mCache;
                mCache = new List<Tuple<RecordElementAction, object>>();
                WorkerStopSignal.Set();
            }
            return result;
        }

        void NotifyRecordAdded(Object _record) {
            RecordAdded?.Invoke(this, new AddedEventArgs<Object>(_record));
        }

        int MaxCacheSize { get; }
    }
}
