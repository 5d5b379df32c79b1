using System.Collections.Generic;

namespace BLCommon
{
    /// <summary>
    /// The database of loaded records and watched folders.
    /// </summary>
    public interface IDatabaseBL
    {
        /// <summary>
        /// The watched folders stored in the database.
        /// </summary>
        IEnumerable<FolderInfo> GetFoldersToWatch();

        /// <summary>
        /// Stores a new watched folder; false when it could not be stored.
        /// </summary>
        bool AddFolderToWatch(FolderInfo _folder);

        /// <summary>
        /// Updates the name and lock state of the watched folder with the same path.
        /// </summary>
        bool ModifyFolderToWatch(FolderInfo _folder);

        /// <summary>
        /// Removes the watched folder with its files and objects.
        /// </summary>
        bool RemoveFolderToWatch(FolderInfo _folder);
    }
}
