/*
 * Declares stored application settings: folder refresh timeout, last export folder, parallelism
 * limits, watched folder lists, window geometry for each window name, dose drawing and ROI
 * visibility options, server mode and database connection details.
 */
using System.Collections.Generic;
using BLCommon;
using DM;

namespace BL {
    public interface ISetup {
        int FolderRefreshTimeout { get; set; }

        string LastExportFolder { get; set; }

        string Version { get; }

        int GetSourcesParallelMax();

        int GetFilesParallelDivider10();
        /// <summary>
        /// Watched folders are read and written either through the default store, where the methods
        /// return an int, or through a supplied registry key.
        /// </summary>
        int GetFoldersToWatch(out IList<FolderInfo> _folders);
        IReadOnlyList<FolderInfo> GetFoldersToWatch(IRegistryKey _key);
        int SetFoldersToWatch(List<FolderInfo> _folders);
        void SetFoldersToWatch(IRegistryKey _key, List<FolderInfo> _folders);

        /// <summary>
        /// The window getters and setters take a window name as key, so each window keeps its own
        /// position, size and maximized state.
        /// </summary>
        int GetWindowLeft(string _window_name);

        int GetWindowTop(string _window_name);

        int GetWindowHeight(string _window_name);

        int GetWindowWidth(string _window_name);

        bool GetWindowMaximized(string _window_name);

        void SetWindowLeft(string _window_name, int _left);

        void SetWindowTop(string _window_name, int _top);

        void SetWindowHeight(string _window_name, int _height);

        void SetWindowWidth(string _window_name, int _width);

        void SetWindowMaximized(string _window_name, bool _is_maximized);

        /// <summary>
        /// The dose drawing mode is stored as a plain int.
        /// </summary>
        int GetDoseDrawing();

        void SetDoseDrawing(int _dose_drawing);

        bool GetROIsVisible();

        void SetROIsVisible(bool _is_visible);

        bool GetIsServer();

        void SetIsServer(bool _is_server);

        /// <summary>
        /// Database settings are read-only here, and the connection string is exposed next to its
        /// server, instance and database name parts.
        /// </summary>
        string GetDbSrvrInstanceName();
        string GetDbSrvrName();
        string GetDbName();
        string GetDbConnectionString();

        bool GetDoNotShowDbProblemWindow();
        void SetDoNotShowDbProblemWindow(bool _do_not_show);

        bool GetUseAdditionalAbsoluteYAxis();
    }
}
