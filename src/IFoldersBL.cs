/*
 * Declares the folder-watching contract: comparing a requested folder list with the current state,
 * applying the resulting changes, tracking lock and population state, and keeping client and
 * stored configurations in step.
 */
using System.Collections.Generic;
using BLCommon;
using DM;
using System.Security.Cryptography;

namespace BL {
    public interface IFoldersBL {
        /// <summary>
        /// Set-only, so the database service is supplied from outside and cannot be read back
        /// through this interface.
        /// </summary>
        IDatabaseBL DatabaseBL {
            set;
        }
        /// <summary>
        /// Returns the add, modify, remove and unlocked lists through out parameters.
        /// ApplyFoldersToWatch takes the first three, so this call has to run before it.
        /// </summary>
        FoldersState CheckFoldersToWatch(List<FolderInfo> _folders_list, out List<FolderInfo> _add_list, out List<FolderInfo> _modify_list, out List<FolderInfo> _remove_list, out List<FolderInfo> _unlocked_list);

        void ApplyFoldersToWatch(List<FolderInfo> _folders_list, List<FolderInfo> _add_list, List<FolderInfo> _modify_list, List<FolderInfo> _remove_list);
        void FolderIsPopulated(string _folder_path);
        void FormatPaths(List<FolderInfo> _folders_list);
        bool IsFolderUnlocked(string _folder_path);
        bool SynchronizeConfigurations(bool _can_be_locked = true);
        bool UpdateClientConfiguration();
        bool CanBeFoldersApplied(List<FolderInfo> _folder_list);
        ISetupDM GetSetupDM();
        List<FolderInfo> UpdateLockedSince(List<FolderInfo> _folders_list);
        IFolders GetFoldersDM();
    }
}
