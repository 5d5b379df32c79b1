using System.Threading;

namespace Pop
{
    /// <summary>
    /// Counts of the files a loading has read and skipped; thread-safe.
    /// </summary>
    public class LoadingInformations : ILoadingInformations
    {
        public int FilesRead
        {
            get
            {
                // Volatile.Read pairs with the Interlocked increments, so a reader on another
                // thread sees the latest count without taking a lock.
                return Volatile.Read(ref mFilesRead);
            }
        }

        public int FilesSkipped
        {
            get
            {
                return Volatile.Read(ref mFilesSkipped);
            }
        }

        public void AddFileRead()
        {
            // Interlocked keeps concurrent loaders from losing an increment.
            Interlocked.Increment(ref mFilesRead);
        }

        public void AddFileSkipped()
        {
            Interlocked.Increment(ref mFilesSkipped);
        }

        private int mFilesRead;
        private int mFilesSkipped;
    }
}
