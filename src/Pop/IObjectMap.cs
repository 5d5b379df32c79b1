using System.Collections.Generic;

namespace Pop
{
    /// <summary>
    /// The index the loader links with, one per data model: objects by kind and key (UID, patient ID),
    /// objects by source file, and the objects that refer to a UID. Every member is thread-safe; lock
    /// SyncRoot to make several calls one step.
    /// </summary>
    public interface IObjectMap
    {
        object SyncRoot { get; }

        /// <summary>
        /// The object of kind T under a key.
        /// </summary>
        bool TryGet<T>(string _key, out T _object) where T : class;

        void Set<T>(string _key, T _object) where T : class;

        bool Remove<T>(string _key) where T : class;

        /// <summary>
        /// Records that an object was read from a file (full path).
        /// </summary>
        void AddSource(string _full_path, object _object);

        void RemoveSource(string _full_path, object _object);

        /// <summary>
        /// The objects read from a file (full path).
        /// </summary>
        IReadOnlyList<object> GetObjectsOfSource(string _full_path);

        /// <summary>
        /// The files (full paths) under a folder (full path ending with a separator) that objects were read from.
        /// </summary>
        IReadOnlyList<string> GetSourcesUnder(string _folder);

        /// <summary>
        /// Records that an object refers to a UID.
        /// </summary>
        void AddReferrer(string _uid, object _referrer);

        void RemoveReferrer(string _uid, object _referrer);

        /// <summary>
        /// The objects that refer to a UID.
        /// </summary>
        IReadOnlyList<object> GetReferrers(string _uid);
    }
}
