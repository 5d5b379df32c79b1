using Pop;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BL
{
    /// <summary>
    /// Collects file system changes and passes them to the agent in batches, one batch per
    /// BatchSeconds window after the first change signal.
    /// </summary>
    public class BatchFileSystemChangesScheduler : IFileSystemChangeScheduler, IDisposable
    {
        public BatchFileSystemChangesScheduler(IFileSystemChangeAgent _agent, IFileSystemChanges _changes, int _seconds)
        {
            if (_agent == null || _changes == null)
            {
                throw new ArgumentNullException();
            }

            // Zero is allowed and sends each change as soon as it is signalled.
            if (_seconds < 0)
            {
                throw new ArgumentException();
            }

            this.Agent = _agent;
            this.Changes = _changes;
            BatchSeconds = _seconds;
        }

        public IFileSystemChangeAgent Agent { get; }
        public IFileSystemChanges Changes { get; }

        /// <summary>
        /// Starting again while a listener runs does nothing.
        /// </summary>
        public void ListenerStart()
        {
            if (Listener != null)
                return;
            Listener = new Task(Listen);
            Listener.Start();
        }

        public void ListenerStop()
        {
            if (Listener == null)
                return;
            // The stop event is set before waiting, so a listener blocked in WaitAny or in the
            // batch wait wakes up.
            StopRequested.Set();
            Task.WaitAll(Listener);
            Listener.Dispose();
            Listener = null;
            StopRequested.Reset();
        }

        internal void Listen()
        {
            for (; ; )
            {

                // Wait for data change or a stop signal...
                //  If data change, then a batch interval has started.
                //  If stop requested, we are done - Stop now !
                //  Else, if timed out, then end of batch.
                WaitHandle.WaitAny(new WaitHandle[] { Changes.ChangeSignal, StopRequested });

                // Waits out the batch window after the first signal. A stop during the window
                // returns without sending queued changes.
                if (StopRequested.WaitOne(1000 * BatchSeconds))
                {
                    // Stop requested - we are done - Stop now !
                    return;
                }

                // The waiting is over
                //  - Unless a stop request occurs so kill the thread, 
                //    then the batch window ended.
                //  - If changes have accumulated, send them to the agent

                for (; ; )
                {
                    // Drains everything queued so far into one batch.
                    var changed = Changes.GetQueuedFileSystemChanges();

                    if (changed.Count > 0)
                    {
                        Agent.ProcessChanges(changed);
                    }

                    // Early Exit if stop requested while sending changes
                    if (StopRequested.WaitOne(0))
                    {
                        // Stop requested - we are done - Stop now !
                        return;
                    }

                    // Extra Insurance ! - a signal may have 
                    //   (theoretically) happened after 
                    //   last empty read queue.
                    if (Changes.ChangeSignal.WaitOne(0))
                        continue;
                    break;
                }

            }
        }

        private System.Threading.ManualResetEvent StopRequested { get; } = new System.Threading.ManualResetEvent(false);

        private Task Listener { get; set; }

        private int BatchSeconds { get; }


        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Safe to call repeatedly; only the first call does any work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (Listener != null)
                        ListenerStop();

                    // Disposed only after the listener has stopped, because the listener waits on
                    // this event.
                    StopRequested.Dispose();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
