/*
 * Declares a cache of pending record actions: inserting data objects with file properties and
 * optional DICOM info, removing objects with their files, and removing whole folders. Recycle
 * hands back the queued actions as pairs of action kind and object.
 */
using System;
using System.Collections.Generic;
using DM;
using BLCommon;
using Usuals.EventTools;

namespace BL {
    /// <summary>
    /// Tags each pair that Recycle returns and tells how to read the object paired with it.
    /// </summary>
    public enum RecordElementAction {
        AddObject,
        RemoveObjectAndFiles,
        RemoveRootFolder
    }

    public interface IRecordCache {

        int Count { get; }

        /// <summary>
        /// The DICOM info is nullable, so a record can be inserted without it.
        /// </summary>
        void InsertRecord(IDataCommon _data_object, FileProperties _fileInfo, DCMInfo? _dcmInfo);
        void RemoveRecord(long? _object_id, IList<long> _file_ids);

        void RemoveFolderRecord(FolderInfo _folder_info);

        ICollection<Tuple<RecordElementAction, object>> Recycle();

        event EventHandler<AddedEventArgs<object>> RecordAdded;
    }
}
