/*
 * Keeps the watched-folder list consistent between the setup store (SetupBL) and the database
 * (DatabaseBL), and manages each folder's LockedState. CheckChanges is the core: it diffs two
 * folder lists by Path into add, modify, remove and unlocked lists, and GetState reduces the first
 * three to a FoldersState. SynchronizeConfigurations pushes setup into the database, and
 * UpdateClientConfiguration copies the database back into setup. CheckFoldersToWatch and
 * ApplyFoldersToWatch let a caller preview an edited list and then apply it. FolderIsPopulated
 * moves a folder's LockedState from 1 to 2 in both stores, while ConvertLockedToPending moves 2
 * back to 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DM;

namespace BL
{
    public class FoldersBL : IFoldersBL
    {
        /// <summary>
        /// Both dependencies are stored as given; if either is null, SynchronizeConfigurations and
        /// UpdateClientConfiguration return false at once.
        /// </summary>
        public FoldersBL(ISetupBL _setup_bl, BLCommon.IDatabaseBL _database_bl)
        {
            SetupBL = _setup_bl;
            DatabaseBL = _database_bl;
        }

        /// <summary>
        /// The public setter lets the database layer be replaced after construction, but only this
        /// class can read it.
        /// </summary>
        public BLCommon.IDatabaseBL DatabaseBL
        {
            private get;
            set;
        }

        /// <summary>
        /// Treats setup as the source, so the database receives the adds, modifications and
        /// removals needed to match it. Returns true only when the database was written, and false
        /// when a dependency is missing, setup reports a predefined folder to watch, or nothing
        /// differs.
        /// </summary>
        public bool SynchronizeConfigurations(bool _can_be_locked = true)
        {
            if (SetupBL == null || DatabaseBL == null)
            {
                return false;
            }

            if (SetupBL.IsPredefinedFolderToWatch())
            {
                return false;
            }

            IEnumerable<BLCommon.FolderInfo> setup_data = SetupBL?.GetFoldersInfoToWatch();
            // With locking disallowed, every folder at LockedState 2 is first set back to 1 and
            // saved into setup. Setup is then read again so the diff below sees those states, and
            // such a folder can reach the database as a modification.
            if (!_can_be_locked)
            {
                List<BLCommon.FolderInfo> unlocked_list = ConvertLockedToPending(setup_data).ToList();
                ApplyChangesSetup(unlocked_list);
                setup_data = SetupBL?.GetFoldersInfoToWatch();
            }
            IEnumerable<BLCommon.FolderInfo> db_data = DatabaseBL.GetFoldersToWatch();

            // The database is the old list and setup the new one. So add holds setup entries whose
            // Path is absent from the database, and remove holds database entries whose Path is
            // absent from setup.
            CheckChanges(db_data, setup_data, out List<BLCommon.FolderInfo> add, out List<BLCommon.FolderInfo> modify, out List<BLCommon.FolderInfo> remove, out List<BLCommon.FolderInfo> unlock);

            FoldersState state = GetState(add, modify, remove);
            if (state != FoldersState.UNCHANGED)
            {
                ApplyChangesDB(add, modify, remove);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Works in the reverse direction, with the database as the source. If the diff shows any
        /// add, modify or remove, the whole database list replaces the setup list instead of
        /// applying individual changes; only in that case does it return true.
        /// </summary>
        public bool UpdateClientConfiguration()
        {
            if (SetupBL == null || DatabaseBL == null)
            {
                return false;
            }

            if (SetupBL.IsPredefinedFolderToWatch())
            {
                return false;
            }

            IEnumerable<BLCommon.FolderInfo> setup_data = SetupBL?.GetFoldersInfoToWatch();
            IEnumerable<BLCommon.FolderInfo> db_data = DatabaseBL.GetFoldersToWatch();

            // Setup is the old list here, so add and remove swap roles compared with
            // SynchronizeConfigurations.
            CheckChanges(setup_data, db_data, out List<BLCommon.FolderInfo> add, out List<BLCommon.FolderInfo> modify, out List<BLCommon.FolderInfo> remove, out List<BLCommon.FolderInfo> unlock);

            FoldersState state = GetState(add, modify, remove);
            if (state != FoldersState.UNCHANGED)
            {
                ApplyChangesSetup(db_data.ToList());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Diffs setup (old) against the caller's list (new) and returns the resulting state
        /// without writing anything. The out lists match the parameters that ApplyFoldersToWatch
        /// takes.
        /// </summary>
        public FoldersState CheckFoldersToWatch(List<BLCommon.FolderInfo> _folders_list, out List<BLCommon.FolderInfo> _add_list, out List<BLCommon.FolderInfo> _modify_list, out List<BLCommon.FolderInfo> _remove_list, out List<BLCommon.FolderInfo> _unlocked_list)
        {
            IEnumerable<BLCommon.FolderInfo> setup_data = SetupBL?.GetFoldersInfoToWatch();

            CheckChanges(setup_data, _folders_list, out _add_list, out _modify_list, out _remove_list, out _unlocked_list);

            return GetState(_add_list, _modify_list, _remove_list);
        }

        /// <summary>
        /// Writes the full list into setup first, then replays the diff lists against the database
        /// through ApplyChangesDB.
        /// </summary>
        public void ApplyFoldersToWatch(List<BLCommon.FolderInfo> _folders_list, List<BLCommon.FolderInfo> _add_list, List<BLCommon.FolderInfo> _modify_list, List<BLCommon.FolderInfo> _remove_list)
        {
            ApplyChangesSetup(_folders_list);
            ApplyChangesDB(_add_list, _modify_list, _remove_list);
        }

        /// <summary>
        /// Normalizes each path through FormatFolderPath. The updated element is stored back at its
        /// index, so the list ends up holding the new path.
        /// </summary>
        public void FormatPaths(List<BLCommon.FolderInfo> _folders_list)
        {
            for (int i = 0; i < _folders_list.Count; ++i)
            {
                BLCommon.FolderInfo folder = _folders_list[i];
                folder.Path = FormatFolderPath(_folders_list[i].Path);
                _folders_list[i] = folder;
            }
        }

        /// <summary>
        /// Trims surrounding whitespace before passing the path to FileCommon.EndPathBySeparator; a
        /// null path throws NullReferenceException from Trim.
        /// </summary>
        public static string FormatFolderPath(string _folder_path)
        {
            return BLCommon.FileCommon.EndPathBySeparator(_folder_path.Trim());
        }

        /// <summary>
        /// Returns the given folders in the same order. LockedSince is cleared on each folder whose
        /// LockedState differs from the setup entry with the same Path, unless the new state is 2.
        /// Example: setup holds a path at state 2 and the caller sends it at state 0, so
        /// LockedSince becomes null; sent at state 2, its timestamp is kept. Folders with no setup
        /// match pass through unchanged.
        /// </summary>
        public List<BLCommon.FolderInfo> UpdateLockedSince(List<BLCommon.FolderInfo> _folders)
        {
            List<BLCommon.FolderInfo> confirmed_folders = new List<BLCommon.FolderInfo>(_folders.Count);
            IEnumerable<BLCommon.FolderInfo> setup_data = SetupBL?.GetFoldersInfoToWatch();
            foreach (BLCommon.FolderInfo folder_item in _folders)
            {
                BLCommon.FolderInfo folder = folder_item;
                if (setup_data.Where(record => record.Path == folder.Path).Where(record => record.LockedState != folder.LockedState).Any())
                {
                    if (folder.LockedState != 2)
                    {
                        folder.LockedSince = null;
                    }
                }
                confirmed_folders.Add(folder);
            }

            return confirmed_folders;
        }

        public ISetupDM GetSetupDM()
        {
            return SetupBL?.SetupDM;
        }

        /// <summary>
        /// Returns true when no two entries share a formatted path, so paths that differ only by
        /// surrounding whitespace count as duplicates. An empty list returns true.
        /// </summary>
        public bool CanBeFoldersApplied(List<BLCommon.FolderInfo> _folder_list)
        {
            return _folder_list.GroupBy(folder => FormatFolderPath(folder.Path)).Select(newGroup => newGroup).Where(item => item.Count() > 1).Count() == 0;
        }

        /// <summary>
        /// Finds each setup entry whose Path equals the argument exactly and whose LockedState is
        /// 1, sets its state to 2 and stamps LockedSince with the current UTC time. The full setup
        /// list is saved back even when nothing matched, but the database receives only the changed
        /// entries, as modifications.
        /// </summary>
        public void FolderIsPopulated(string _folder_path)
        {
            List<BLCommon.FolderInfo> setup_folders = new List<BLCommon.FolderInfo>();
            List<BLCommon.FolderInfo> confirmed_folders = new List<BLCommon.FolderInfo>();
            foreach (BLCommon.FolderInfo folder in SetupBL?.GetFoldersInfoToWatch())
            {
                BLCommon.FolderInfo local_folder = folder;
                if (local_folder.Path == _folder_path)
                {
                    if (local_folder.LockedState == 1)
                    {
                        local_folder.LockedState = 2;
                        local_folder.LockedSince = DateTime.UtcNow;
                        confirmed_folders.Add(local_folder);
                    }
                }
                setup_folders.Add(local_folder);
            }

            ApplyChangesSetup(setup_folders);
            ApplyChangesDB(new List<BLCommon.FolderInfo>(), confirmed_folders, new List<BLCommon.FolderInfo>());
        }

        /// <summary>
        /// Returns true only when setup has an entry with exactly this Path at LockedState 0;
        /// entries at states 1 and 2 do not count.
        /// </summary>
        public bool IsFolderUnlocked(string _folder_path)
        {
            return (SetupBL?.GetFoldersInfoToWatch()).Where(folder => folder.Path == _folder_path && folder.LockedState == 0).Any();
        }

        /// <summary>
        /// A server reads folders from setup, falling back to an empty list when setup returns
        /// null. Otherwise the database list is used, or an empty list when no database layer is
        /// set.
        /// </summary>
        public IFolders GetFoldersDM()
        {
            IEnumerable<BLCommon.FolderInfo> folders = new List<BLCommon.FolderInfo>();
            if (SetupBL.GetIsServer())
                folders = SetupBL.GetFoldersInfoToWatch() ?? folders;
            else if (DatabaseBL != null)
                folders = DatabaseBL.GetFoldersToWatch();
            return SetupBL.CreateFoldersDM(folders);
        }

        /// <summary>
        /// Only the constructor sets this; unlike DatabaseBL, it cannot be replaced from outside.
        /// </summary>
        private ISetupBL SetupBL
        {
            get;
            set;
        }

        private void ApplyChangesSetup(List<BLCommon.FolderInfo> _folders_list)
        {
            SetupBL?.SetFoldersToWatch(_folders_list);
        }

        /// <summary>
        /// Each database call goes through DatabaseBL?, so when no database layer is set the lists
        /// have no effect.
        /// </summary>
        private void ApplyChangesDB(List<BLCommon.FolderInfo> _add_list, List<BLCommon.FolderInfo> _modify_list, List<BLCommon.FolderInfo> _remove_list)
        {
            RemoveFolders(_remove_list);
            AddFolders(_add_list);
            ModifyFolders(_modify_list);
        }

        /// <summary>
        /// Matches entries only by exact Path string equality, without FormatFolderPath. A new
        /// entry with no old match goes to add, and one whose match differs in Name or LockedState
        /// goes to modify. A new entry whose LockedState changed to 0 also goes to unlocked, and
        /// old entries with no new match go to remove. Example: old [p1 'A', p2] and new [p1 'B',
        /// p3] give add [p3], modify [p1 'B'] and remove [p2]. Modify and unlocked hold new
        /// entries; remove holds old ones.
        /// </summary>
        internal void CheckChanges(IEnumerable<BLCommon.FolderInfo> _old_list, IEnumerable<BLCommon.FolderInfo> _new_list, out List<BLCommon.FolderInfo> _add_list, out List<BLCommon.FolderInfo> _modify_list, out List<BLCommon.FolderInfo> _remove_list, out List<BLCommon.FolderInfo> _unlocked_list)
        {
            _add_list = new List<BLCommon.FolderInfo>();
            _modify_list = new List<BLCommon.FolderInfo>();
            _remove_list = new List<BLCommon.FolderInfo>();
            _unlocked_list = new List<BLCommon.FolderInfo>();
            foreach (BLCommon.FolderInfo folder in _new_list)
            {
                IEnumerable<BLCommon.FolderInfo> finded = _old_list.Where(record => record.Path == folder.Path);
                if (finded.Any() == false)
                {
                    // Contains uses FolderInfo's default equality, so an entry listed twice in the
                    // new list is added only once.
                    if (_add_list.Contains(folder) == false)

                        _add_list.Add(folder);
                }
                else
                {
                    if (finded.Where(record => record.Name != folder.Name || record.LockedState != folder.LockedState).Any())
                    {
                        if (_modify_list.Contains(folder) == false)
                            _modify_list.Add(folder);
                    }

                    if (finded.Where(record => record.LockedState != folder.LockedState).Any())
                    {
                        if (folder.LockedState == 0)
                        {
                            if (_unlocked_list.Contains(folder) == false)
                                _unlocked_list.Add(folder);
                        }
                    }
                }
            }

            foreach (BLCommon.FolderInfo folder in _old_list)
            {
                if (_new_list.Where(record => record.Path == folder.Path).Any() == false)
                {
                    if (_remove_list.Contains(folder) == false)

                        _remove_list.Add(folder);
                }
            }
        }
        /// <summary>
        /// Yields each folder with LockedState 2 changed to 1 and leaves the others unchanged; a
        /// null input yields nothing. As an iterator, it runs only when enumerated, which the
        /// ToList call in SynchronizeConfigurations does at once.
        /// </summary>
        private IEnumerable<BLCommon.FolderInfo> ConvertLockedToPending(IEnumerable<BLCommon.FolderInfo> _folders_info)
        {
            if (_folders_info != null)
            {
                foreach (BLCommon.FolderInfo folder_info in _folders_info)
                {
                    BLCommon.FolderInfo folder = folder_info;
                    if (folder.LockedState == 2)
                    {
                        folder.LockedState = 1;
                    }

                    yield return folder;
                }
            }
        }

        /// <summary>
        /// Picks the state from which of the three lists are non-empty. Because modify also holds
        /// LockedState changes, RENAMED can mean that only lock states changed. Any mix not listed
        /// falls to CHANGED, such as additions with removals, or modifications with removals.
        /// </summary>
        internal FoldersState GetState(List<BLCommon.FolderInfo> _add_list, List<BLCommon.FolderInfo> _modify_list, List<BLCommon.FolderInfo> _remove_list)
        {
            bool additions = _add_list.Any();
            bool updates = _modify_list.Any();
            bool deletions = _remove_list.Any();

            if (additions == false && updates == false && deletions == false)
            {
                return FoldersState.UNCHANGED;
            }
            if (additions == true && updates == false && deletions == false)
            {
                return FoldersState.ADDED;
            }
            if (additions == false && updates == true && deletions == false)
            {
                return FoldersState.RENAMED;
            }
            if (additions == false && updates == false && deletions == true)
            {
                return FoldersState.REMOVED;
            }
            if (additions == true && updates == true && deletions == false)
            {
                return FoldersState.ADDED_RENAMED;
            }
            return FoldersState.CHANGED;
        }

        private void AddFolders(List<BLCommon.FolderInfo> _add_list)
        {
            foreach (BLCommon.FolderInfo folder in _add_list)
            {
                DatabaseBL?.AddFolderToWatch(folder);
            }
        }

        private void ModifyFolders(List<BLCommon.FolderInfo> _modify_list)
        {
            foreach (BLCommon.FolderInfo folder in _modify_list)
            {
                DatabaseBL?.ModifyFolderToWatch(folder);
            }
        }

        private void RemoveFolders(List<BLCommon.FolderInfo> _remove_list)
        {
            foreach (BLCommon.FolderInfo folder in _remove_list)
            {
                DatabaseBL?.RemoveFolderToWatch(folder);
            }
        }
    }
}
