/*
 * Watches folder trees and turns each file system event into a change record handed to an
 * IFileSystemChanges sink. Each root path gets one FileSystemWatcher, kept in a dictionary guarded
 * by a lock; adding a path twice or a missing directory does nothing, and removing a path disposes
 * its watcher. The changed, created, deleted and renamed handlers each record the watched root and
 * the file's path relative to it, and a rename also records the old path. The handlers run on the
 * watchers' own threads, not on the caller's.
 */
using DM;
using Pop;
using System.IO;
using System.Collections.Generic;

namespace BL
{
    public class WindowsFileSystemWatcher : IFileSystemWatcher
    {
        public WindowsFileSystemWatcher(IFileSystemChanges _changes)
        {
            this.FileSystemChanges = _changes;
        }

        /// <summary>
        /// Each folder is added on its own; missing directories are skipped without notice.
        /// </summary>
        public void AddFoldersToWatch(IEnumerable<string> _folders_paths)
        {
            foreach (var folder in _folders_paths)
            {
                AddFolderToWatch(folder);
            }
        }

        /// <summary>
        /// Disposing the watcher stops its events. An unknown path is ignored; keys are matched as
        /// exact, case-sensitive strings, so the path must be passed as it was added.
        /// </summary>
        public void RemoveFolderToWatch(string _folder_path)
        {
            lock (mWatcherLock)
            {
                FileSystemWatcher watcher;
                if (mWatchers.TryGetValue(_folder_path, out watcher))
                {
                    watcher.Dispose();
                    mWatchers.Remove(_folder_path);
                }
            }
        }

        public void RemoveFoldersToWatch(IEnumerable<string> _folders_paths)
        {
            foreach (var folder in _folders_paths)
            {
                RemoveFolderToWatch(folder);
            }
        }

        private void AddFolderToWatch(string _folder_path)
        {
            // Existence is checked before the lock is taken.
            if (Directory.Exists(_folder_path) == false)
            {
                return;
            }

            lock (mWatcherLock)
            {
                FileSystemWatcher watcher;
                // A path already watched keeps its existing watcher, so repeated adds create no
                // second one.
                if (mWatchers.TryGetValue(_folder_path, out watcher) == false)
                {
                    // not already in directories, so add it
                    watcher = InitializeNewWatcher(_folder_path);
                    mWatchers.Add(_folder_path, watcher);
                 }
            }
        }

        private FileSystemWatcher InitializeNewWatcher(string _folder_path)
        {
            // Subfolders are included, and file name, folder name, size and last-write changes
            // raise events for any file.
            var watcher = new FileSystemWatcher
            {
                IncludeSubdirectories = true,
                Path = BLCommon.FileCommon.EndPathBySeparator(_folder_path),
                Filter = "*.*",
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };

            watcher.Changed += new FileSystemEventHandler(OnChanged);
            watcher.Created += new FileSystemEventHandler(OnCreated);
            watcher.Deleted += new FileSystemEventHandler(OnDeleted);
            watcher.Renamed += new RenamedEventHandler(OnRenamed);

            // Events are enabled only after all four handlers are attached, so none is raised
            // before they exist.
            watcher.EnableRaisingEvents = true;

            return watcher;
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            var watcher = sender as FileSystemWatcher;

            if(sender == null)
            {
                return;
            }

            var change = new FileSystemChange();
            change.Change = FileSystemChange.ChangeType.CHANGED;
            // The watcher's own path is the root, so the change is stored as that root plus the
            // file's path relative to it.
            var folder = watcher.Path;
            var file = e.FullPath;
            change.Path = new FilePath(folder, BLCommon.FileCommon.GetRelativePath(folder, file));

            // Each event becomes one record; several Changed events for one file each give their
            // own record.
            FileSystemChanges.AddFileSystemChange(change);
        }

        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            var watcher = sender as FileSystemWatcher;

            if (sender == null)
            {
                return;
            }
             var change = new FileSystemChange();
            // Same record as OnChanged, marked as created.
            change.Change = FileSystemChange.ChangeType.CREATED;
            var folder = watcher.Path;
            var file = e.FullPath;
            change.Path = new FilePath(folder, BLCommon.FileCommon.GetRelativePath(folder, file));
            FileSystemChanges.AddFileSystemChange(change);
        }

        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            var watcher = sender as FileSystemWatcher;

            if (sender == null)
            {
                return;
            }

            var change = new FileSystemChange();
            // Same record as OnChanged, marked as deleted; the file no longer exists when this
            // runs.
            change.Change = FileSystemChange.ChangeType.DELETED;
            var folder = watcher.Path;
            var file = e.FullPath;
            change.Path = new FilePath(folder, BLCommon.FileCommon.GetRelativePath(folder, file));
            FileSystemChanges.AddFileSystemChange(change);
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            var watcher = sender as FileSystemWatcher;

            if (sender == null)
            {
                return;
            }

            var change = new FileSystemChange();
            change.Change = FileSystemChange.ChangeType.RENAMED;
            var folder = watcher.Path;
            var file = e.FullPath;
            change.Path = new FilePath(folder, BLCommon.FileCommon.GetRelativePath(folder, file));
            var old_file = e.OldFullPath;
            // The old name is made relative to the same root, so both paths of a rename share one
            // watched folder.
            change.PreviousPath = new FilePath(folder, BLCommon.FileCommon.GetRelativePath(folder, old_file));
            
            FileSystemChanges.AddFileSystemChange(change);
        }

        private IFileSystemChanges FileSystemChanges { get; }

        /// <summary>
        /// Guards mWatchers for adding and removing; the event handlers do not take it.
        /// </summary>
        private object mWatcherLock = new object();
        private Dictionary<string, FileSystemWatcher> mWatchers = new Dictionary<string, FileSystemWatcher>();
    }

}
