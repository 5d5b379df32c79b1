using System.Threading.Tasks;

namespace Usuals
{
    /// <summary>
    /// Runs the initialization tasks of an <see cref="IAsyncInitialization{TOBJECT, TID}"/> in the background.
    /// </summary>
    public interface IAsyncInitializer<TOBJECT, TID>
    {
        /// <summary>
        /// The initialization task of <paramref name="_id"/>, started or not; null when there is none.
        /// </summary>
        Task<TID> GetTask(TID _id);

        /// <summary>
        /// Starts <paramref name="_task"/> now if it has not been started.
        /// </summary>
        void Prioritize(Task<TID> _task);

        /// <summary>
        /// Starts the initialization task of <paramref name="_id"/> now if it has not been started.
        /// </summary>
        void Prioritize(TID _id);

        /// <summary>
        /// Cancels the tasks not yet started; the returned task ends when the started ones have finished.
        /// </summary>
        Task CancelAsync();
    }
}
