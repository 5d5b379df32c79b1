/*
 * Holds a task's progress and status so that worker threads can update it while others read it.
 * Each value sits in a volatile field and is read or written on its own. Nothing ties the three
 * values together as a set.
 */
namespace BLCommon
{
    /// <summary>
    /// Progress and status of a running task; thread-safe.
    /// </summary>
    public class ActionInfo : IAction
    {
        public bool TaskInProgress
        {
            get
            {
                return mTaskInProgress;
            }
            set
            {
                mTaskInProgress = value;
            }
        }

        public int ProgressMax
        {
            get
            {
                return mProgressMax;
            }
            set
            {
                mProgressMax = value;
            }
        }

        public int ProgressState
        {
            get
            {
                return mProgressState;
            }
            set
            {
                mProgressState = value;
            }
        }

        /// <summary>
        /// Created once and never replaced, so all readers share one LockedCollection.
        /// </summary>
        public System.Collections.Generic.ICollection<string> StatusInformation { get; } = new LockedCollection<string>();

        private volatile bool mTaskInProgress;
        private volatile int mProgressMax;
        private volatile int mProgressState;
    }
}
