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
                if (change.Change == FileSystemChange.ChangeType.RENAMED)
                {
                    removed.Add(change.PreviousPath);
                    mDatabaseBL?.UpdateRelativePath(change.Path.Root, change.PreviousPath.Relative, change.Path.Relative);
                    configured_source_changed |= IsWatchedFolder(change.PreviousPath);
                }
                if (change.Change == FileSystemChange.ChangeType.DELETED || change.Change == FileSystemChange.ChangeType.CHANGED)
                {
                    removed.Add(change.Path);
                }
                if (change.Change == FileSystemChange.ChangeType.DELETED)
                {
                    mDatabaseBL?.DeleteSourceObject(change.Path.Root, change.Path.Relative);
                    configured_source_changed |= IsWatchedFolder(change.Path);
                }
                else if (File.Exists(change.Path.FullPath()))
                {
                    added.Add(change.Path);
                }
            }

            if (removed.Count > 0)
            {
                loader.RemoveDICOMFromIndividualFiles(removed, populator.DataModel, populator.ObjectMap);
            }
            if (added.Count > 0)
            {
                populator.PopulateFromFiles(added.GroupBy(path => path.FullPath()).Select(group => group.First()).ToList(), DataFramework.LoadingAction, mDatabaseBL, DataFramework.GeneratorID);
            }
            if (configured_source_changed)
            {
                ConfiguredSourceChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private bool IsWatchedFolder(FilePath _path)
        {
            return DataFramework.IsWatchedFolder(_path.FullPath().TrimEnd(Path.DirectorySeparatorChar));
        }

        private DataFramework DataFramework { get; }

        private IDatabaseBL mDatabaseBL;
    }
}
