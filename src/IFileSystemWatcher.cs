/*
 * Declares a watcher contract that adds watched folders by path in batches and removes them singly
 * or in batches.
 */
using System.Collections.Generic;

namespace BL
{
    public interface IFileSystemWatcher
    {
        void RemoveFolderToWatch(string _folder_path);
        void RemoveFoldersToWatch(IEnumerable<string> _folders_paths);

        void AddFoldersToWatch(IEnumerable<string> _folders_paths);
    }
}
