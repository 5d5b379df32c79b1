using System.Collections.Generic;

namespace DM
{
    /// <summary>
    /// The list of watched folders in the setup model.
    /// </summary>
    public interface IFolders
    {
        /// <summary>
        /// The folders, in the order applied.
        /// </summary>
        IReadOnlyList<IFolder> FoldersList { get; }

        /// <summary>
        /// Replaces the folders with the given ones.
        /// </summary>
        void ApplyFolders(IEnumerable<IFolder> _folders);
    }
}
