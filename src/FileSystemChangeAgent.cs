/*
 * Turns a batch of file system changes into a removed list and an added list, updating the
 * database record of renamed or deleted sources when a database is set. After the loop the removed
 * paths leave the data model, then the added paths are read through the populator, then listeners
 * are told if a watched root folder was renamed or deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BLCommon;
using DM;
using Pop;

namespace BL
{
    /// <summary>
    /// Applies a batch of watched file changes: created and changed files are read into the data
    /// model (and the database when one is used), deleted ones leave it, renamed ones follow.
    /// </summary>
    public class FileSystemChangeAgent : IFileSystemChangeAgent
    {
        public FileSystemChangeAgent(DataFramework _data_framework)
        {
            DataFramework = _data_framework;
        }

        public event EventHandler ConfiguredSourceChanged;

        public IDataModelPopulator Populator => DataFramework.GetDataModelPopulator(DataFramework.DataModel);

        /// <summary>
        /// Write-only. While it is null, the database steps are skipped and loading is given no
        /// database.
        /// </summary>
        public IDatabaseBL DatabaseBL
        {
            set => mDatabaseBL = value;
        }

        public void ProcessChanges(ICollection<FileSystemChange> _changes)
        {
            var populator = Populator;
            var loader = new Loader();
            var removed = new List<FilePath>();
            var added = new List<FilePath>();
            bool configured_source_changed = false;

            foreach (var change in _changes)
            {
                // A folder stands for the files under it.
                bool is_folder = Directory.Exists(change.Path.FullPath());
                // Example: renaming folder a to b with source x\f.dcm read under it removes
                // a\x\f.dcm and adds b\x\f.dcm. Only sources already in the object map are
                // re-added this way.
                if (change.Change == FileSystemChange.ChangeType.RENAMED)
                {
                    removed.Add(change.PreviousPath);
                    foreach (string file in SourcesUnder(change.PreviousPath))
                    {
                        removed.Add(new FilePath(change.Path.Root, Path.Combine(change.PreviousPath.Relative, file)));
                        added.Add(new FilePath(change.Path.Root, Path.Combine(change.Path.Relative, file)));
                    }
                    // The test ran on the new path, after the rename. Folder records get both
                    // paths ending in a separator.
                    if (is_folder)
                    {
                        mDatabaseBL?.ModifyFolderPath(change.Path.Root, FileCommon.EndPathBySeparator(change.PreviousPath.Relative), FileCommon.EndPathBySeparator(change.Path.Relative));
                    }
                    else
                    {
                        mDatabaseBL?.UpdateRelativePath(change.Path.Root, change.PreviousPath.Relative, change.Path.Relative);
                    }
                    configured_source_changed |= IsWatchedFolder(change.PreviousPath);
                }
                // A changed file still exists, so it is also added again below and read afresh.
                if (change.Change == FileSystemChange.ChangeType.DELETED || change.Change == FileSystemChange.ChangeType.CHANGED)
                {
                    removed.Add(change.Path);
                }
                // A deleted path no longer exists on disk, so its sources come from the object
                // map.
                if (change.Change == FileSystemChange.ChangeType.DELETED)
                {
                    mDatabaseBL?.DeleteSourceObject(change.Path.Root, change.Path.Relative);
                    foreach (string file in SourcesUnder(change.Path))
                    {
                        var deleted = new FilePath(change.Path.Root, Path.Combine(change.Path.Relative, file));
                        removed.Add(deleted);
                        mDatabaseBL?.DeleteSourceObject(deleted.Root, deleted.Relative);
                    }
                    configured_source_changed |= IsWatchedFolder(change.Path);
                }
                else if (File.Exists(change.Path.FullPath()))
                {
                    // Covers created and changed files, and a rename whose new path is a file.
                    added.Add(change.Path);
                }
                else if (is_folder && change.Change == FileSystemChange.ChangeType.CREATED)
                {
                    // A new folder brings every file under it at any depth, relative to the root.
                    added.AddRange(Directory.EnumerateFiles(change.Path.FullPath(), "*", SearchOption.AllDirectories).Select(file => new FilePath(change.Path.Root, FileCommon.GetRelativePath(change.Path.Root, file))));
                }
            }

            // Removal runs before addition, so a path in both lists is read again only after its
            // old objects have left.
            if (removed.Count > 0)
            {
                loader.RemoveDICOMFromIndividualFiles(removed, populator.DataModel, populator.ObjectMap);
            }
            if (added.Count > 0)
            {
                // Duplicates by full path keep their first entry, so a file named by several
                // changes is read once.
                populator.PopulateFromFiles(added.GroupBy(path => path.FullPath()).Select(group => group.First()).ToList(), DataFramework.LoadingAction, mDatabaseBL, DataFramework.GeneratorID);
            }
            // Raised at most once per batch.
            if (configured_source_changed)
            {
                ConfiguredSourceChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The files under a folder that objects of the data model were read from, relative to the folder.
        /// </summary>
        private IEnumerable<string> SourcesUnder(FilePath _folder)
        {
            // Example: C:\data\a becomes C:\data\a\ and source C:\data\a\x\f.dcm yields x\f.dcm,
            // with no leading separator.
            string folder = FileCommon.EndPathBySeparator(Path.GetFullPath(_folder.FullPath()));
            return Populator.ObjectMap.GetSourcesUnder(folder).Select(source => source.Substring(folder.Length));
        }

        private bool IsWatchedFolder(FilePath _path)
        {
            return DataFramework.IsWatchedFolder(_path.FullPath().TrimEnd(Path.DirectorySeparatorChar));
        }

        private DataFramework DataFramework { get; }

        private IDatabaseBL mDatabaseBL;
    }
}
