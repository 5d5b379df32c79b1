using System.Collections.Generic;
using System.Threading.Tasks;

namespace Usuals
{
    /// <summary>
    /// An object that is initialized by tasks, one per id, run by an <see cref="IAsyncInitializer{TOBJECT, TID}"/>.
    /// </summary>
    public interface IAsyncInitialization<TOBJECT, TID>
    {
        /// <summary>
        /// The initialization tasks by id, not started; each returns its id.
        /// </summary>
        IDictionary<TID, Task<TID>> GetInitializationTasks();

        /// <summary>
        /// The object being initialized.
        /// </summary>
        TOBJECT GetInitializedObject();
    }
}
