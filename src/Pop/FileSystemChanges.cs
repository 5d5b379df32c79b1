/*
 * Collects changes from any thread into a list under a lock and sets an auto-reset signal, so one
 * waiting consumer wakes and takes the whole batch at once.
 */
using System.Collections.Generic;
using System.Threading;

namespace Pop
{
    /// <summary>
    /// Queues file system changes from watcher threads for the batch scheduler.
    /// </summary>
    public class FileSystemChanges : IFileSystemChanges
    {
        private readonly object mLock = new object();
        private List<FileSystemChange> mQueue = new List<FileSystemChange>();
        private readonly AutoResetEvent mChangeSignal = new AutoResetEvent(false);

        public WaitHandle ChangeSignal => mChangeSignal;

        public void AddFileSystemChange(FileSystemChange _change)
        {
            lock (mLock)
            {
                mQueue.Add(_change);
            }
            // The signal is set after the lock is released, so a woken consumer can take the lock
            // right away.
            mChangeSignal.Set();
        }

        public ICollection<FileSystemChange> GetQueuedFileSystemChanges()
        {
            lock (mLock)
            {
                var queued = mQueue;
                // A fresh list is swapped in, so the caller gets the old list without a copy and
                // changes added later go to the new one.
                mQueue = new List<FileSystemChange>();
                return queued;
            }
        }
    }
}
