using System;
using System.Collections.Generic;
using System.Threading;
using DM;

namespace BLCommon
{
    /// <summary>
    /// The database of loaded records and watched folders.
    /// </summary>
    public interface IDatabaseBL : IDisposable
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

        /// <summary>
        /// True once ConnectToDb has succeeded; until then no record is stored or read.
        /// </summary>
        bool DbConnectionInitialized { get; }

        /// <summary>
        /// Connects to the configured server, creating the database in _db_dir when allowed; false when it cannot.
        /// </summary>
        bool ConnectToDb(string _db_dir, bool _create_new_db = true);

        /// <summary>
        /// Queues a loaded object and its source file for storing.
        /// </summary>
        bool AddRecord(IDataCommon _object, FileProperties _fileInfo, DCMInfo? _dcmInfo);

        /// <summary>
        /// A new context for reading, or null while there is no connection. The caller disposes it.
        /// </summary>
        rtmedes_dbEntities GetNewReaderDataContext();

        /// <summary>
        /// The stored objects of a modality, with their files and folders.
        /// </summary>
        IEnumerable<DbObject> GetObjectsByModality(string _modality, rtmedes_dbEntities _db_context);

        /// <summary>
        /// The stored objects with the IDs given, with their files and folders.
        /// </summary>
        IEnumerable<DbObject> GetObjectsByObjectID(IEnumerable<long> _object_ids, rtmedes_dbEntities _db_context);

        /// <summary>
        /// The stored objects of any modality not listed, with their files and folders.
        /// </summary>
        IEnumerable<DbObject> GetObjectsForOtherModalities(ICollection<string> _modalities, rtmedes_dbEntities _db_context);

        /// <summary>
        /// The highest object ID stored (0 when none): the seed of new object IDs.
        /// </summary>
        long GetMaxObjectID();

        /// <summary>
        /// Deletes the stored files (and their objects) of the collected roots that were not found on disk.
        /// </summary>
        void ProcessNotExistingFiles(IFilePathCollector _collected_paths, CancellationToken _token);

        /// <summary>
        /// Deletes the stored file and, when no other file has it, its object.
        /// </summary>
        void DeleteSourceObject(string _root_folder, string _relative_path);

        /// <summary>
        /// Renames one stored file under a root.
        /// </summary>
        bool UpdateRelativePath(string _root, string _old_path, string _new_path);

        /// <summary>
        /// Moves the stored files whose relative path starts with _old_path under _new_path.
        /// </summary>
        bool ModifyFolderPath(string _root, string _old_path, string _new_path);

        /// <summary>
        /// Stops the worker that stores the queued records.
        /// </summary>
        void StopRecorder();
    }
}
