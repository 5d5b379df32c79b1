/*
 * Declares the business-layer view of settings. It exposes the setup data model, the underlying
 * ISetup store and a setup factory, plus watched and predefined folders, database options, window
 * geometry and display options. Many members repeat ISetup one to one.
 */
using System.Collections.Generic;
using DM;
using BLCommon;

namespace BL {
    public interface ISetupBL {

        ISetupDM SetupDM { get; }

        ISetup Setup { get; }

        ISetupDMFactory SetupDMFactory { get; }
       

        bool UseAdditionalAbsoluteYAxis();

        /// <summary>
        /// Returns folders as an IFolders model, while GetFoldersInfoToWatch returns the plain
        /// FolderInfo list.
        /// </summary>
        IFolders GetFoldersToWatch();

        IList<FolderInfo> GetFoldersInfoToWatch();

        void SetFoldersToWatch(List<FolderInfo> _folders_list);

        /// <summary>
        /// Takes plain paths instead of FolderInfo entries, and IsPredefinedFolderToWatch answers
        /// whether folders are predefined.
        /// </summary>
        void SetPredefinedFoldersToWatch(IEnumerable<string> _folder_paths);
        bool IsPredefinedFolderToWatch();

        bool IsDatabaseDisabled();

        int GetWindowLeft(string _window_name);

        int GetWindowTop(string _window_name);

        int GetWindowHeight(string _window_name);

        bool GetWindowMaximized(string _window_name);

        int GetWindowWidth(string _window_name);

        void SetWindowLeft(string _window_name, int _left);

        void SetWindowTop(string _window_name, int _top);

        void SetWindowHeight(string _window_name, int _height);
        void SetWindowMaximized(string _window_name, bool _is_maximized);
        void SetWindowWidth(string _window_name, int _width);

        int GetDoseDrawing();

        void SetDoseDrawing(int _dose_drawing);
                
        bool GetROIsVisible();

        void SetROIsVisible(bool _is_visible);
                
        string GetDbSrvrInstanceName();
        string GetDbSrvrName();
        string GetDbName();
        string GetDbConnectionString();
        /// <summary>
        /// Lets callers test for a connection string before they read it with
        /// GetDbConnectionString.
        /// </summary>
        bool DbConnectionStringDefined();


        bool GetDoNotShowDbProblemWindow();
        void SetDoNotShowDbProblemWindow(bool _do_not_show);

        bool GetIsServer();
        void SetIsServer(bool _is_server);

        /// <summary>
        /// Builds a folders model from FolderInfo entries.
        /// </summary>
        IFolders CreateFoldersDM(IEnumerable<FolderInfo> _folders_list);
    }
}
