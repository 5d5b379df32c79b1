using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Usuals
{
    /// <summary>
    /// Runs the initialization tasks of an <see cref="IAsyncInitialization{TOBJECT, TID}"/> on the thread pool, a few
    /// at a time in the order given, and raises <see cref="TaskFinished"/> with the task's id as each one finishes.
    /// </summary>
    public class AsyncInitializer<TOBJECT, TID> : IAsyncInitializer<TOBJECT, TID>
    {
        private readonly object mLock = new object();
        private readonly Dictionary<TID, Task<TID>> mTasks = new Dictionary<TID, Task<TID>>();
        private readonly Queue<TID> mPending = new Queue<TID>();
        private readonly CancellationTokenSource mCancellation = new CancellationTokenSource();
        private Task mInitialization = Task.CompletedTask;

        /// <summary>
        /// Raised, with this initializer as sender, for each initialization task that runs to completion; the
        /// argument is the task's result.
        /// </summary>
        public event EventHandler<TID> TaskFinished;

        /// <summary>
        /// The object whose initialization tasks are run.
        /// </summary>
        public IAsyncInitialization<TOBJECT, TID> InitializationObject { get; private set; }

        /// <summary>
        /// Sets the object whose initialization tasks <see cref="InitializeAsync"/> runs.
        /// </summary>
        public void SetInitializationObject(IAsyncInitialization<TOBJECT, TID> _initialization_object)
        {
            InitializationObject = _initialization_object;
        }

        /// <summary>
        /// Takes the initialization tasks and starts running them; the returned task ends when every task has
        /// finished or, after <see cref="CancelAsync"/>, when the started ones have.
        /// </summary>
        public Task InitializeAsync()
        {
            IDictionary<TID, Task<TID>> tasks = InitializationObject?.GetInitializationTasks();
            if (tasks == null || tasks.Count == 0)
            {
                return Task.CompletedTask;
            }
            lock (mLock)
            {
                foreach (KeyValuePair<TID, Task<TID>> pair in tasks)
                {
                    mTasks[pair.Key] = pair.Value;
                    mPending.Enqueue(pair.Key);
                    pair.Value.ContinueWith(ReportFinished, TaskScheduler.Default);
                }
                int workers = Math.Max(1, Math.Min(Environment.ProcessorCount, tasks.Count));
                mInitialization = Task.WhenAll(Enumerable.Range(0, workers).Select(worker => Task.Run(RunPendingAsync)));
                return mInitialization;
            }
        }

        /// <summary>
        /// The initialization task of <paramref name="_id"/>, started or not; null when there is none.
        /// </summary>
        public Task<TID> GetTask(TID _id)
        {
            lock (mLock)
            {
                Task<TID> task;
                return mTasks.TryGetValue(_id, out task) ? task : null;
            }
        }

        /// <summary>
        /// Starts <paramref name="_task"/> now if it has not been started, even after cancellation.
        /// </summary>
        public void Prioritize(Task<TID> _task)
        {
            Start(_task);
        }

        /// <summary>
        /// Starts the initialization task of <paramref name="_id"/> now if it has not been started, even after
        /// cancellation.
        /// </summary>
        public void Prioritize(TID _id)
        {
            Start(GetTask(_id));
        }

        /// <summary>
        /// Cancels the tasks not yet started; the returned task ends when the started ones have finished.
        /// </summary>
        public Task CancelAsync()
        {
            lock (mLock)
            {
                mCancellation.Cancel();
                return mInitialization;
            }
        }

        private async Task RunPendingAsync()
        {
            while (true)
            {
                Task<TID> task;
                lock (mLock)
                {
                    if (mCancellation.IsCancellationRequested || mPending.Count == 0)
                    {
                        return;
                    }
                    task = mTasks[mPending.Dequeue()];
                }
                Start(task);
                try
                {
                    await task.ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // ReportFinished logs it; the other tasks go on.
                }
            }
        }

        /// <summary>
        /// Starts a task that has not been started; Task.Start throws on a started task, so the check and the start
        /// happen under the lock.
        /// </summary>
        private void Start(Task _task)
        {
            if (_task == null)
            {
                return;
            }
            lock (mLock)
            {
                if (_task.Status == TaskStatus.Created)
                {
                    try
                    {
                        _task.Start(TaskScheduler.Default);
                    }
                    catch (InvalidOperationException)
                    {
                        // Started meanwhile by someone else.
                    }
                }
            }
        }

        private void ReportFinished(Task<TID> _task)
        {
            if (_task.Status == TaskStatus.RanToCompletion)
            {
                TaskFinished?.Invoke(this, _task.Result);
            }
            else if (_task.IsFaulted)
            {
                Log.LogManager.GetLogger().Error(_task.Exception);
            }
        }
    }
}
