using System.Collections.Generic;
using System.Threading;

namespace Pop
{
    /// <summary>
    /// A thread-safe queue of file system changes that signals when one is added.
    /// </summary>
    public interface IFileSystemChanges
    {
        /// <summary>
        /// Set when a change is queued; resets when a waiter is released.
        /// </summary>
        WaitHandle ChangeSignal { get; }

        void AddFileSystemChange(FileSystemChange _change);

        /// <summary>
        /// Takes every queued change out of the queue.
        /// </summary>
        ICollection<FileSystemChange> GetQueuedFileSystemChanges();
    }
}
