using System;
using System.Collections.Generic;
using System.Linq;

namespace Pop
{
    /// <summary>
    /// The index the loader links with, one per data model; thread-safe.
    /// </summary>
    public class ObjectMap : IObjectMap
    {
        /// <summary>
        /// Every member locks this object, so holding it makes a sequence of calls on the map
        /// atomic.
        /// </summary>
        public object SyncRoot { get; } = new object();

        public bool TryGet<T>(string _key, out T _object) where T : class
        {
            lock (SyncRoot)
            {
                // The key is the type plus the string, so the same string under another T is a
                // separate entry. A stored null makes this return false.
                mObjects.TryGetValue(Tuple.Create(typeof(T), _key), out object found);
                _object = found as T;
                return _object != null;
            }
        }

        public void Set<T>(string _key, T _object) where T : class
        {
            lock (SyncRoot)
            {
                mObjects[Tuple.Create(typeof(T), _key)] = _object;
            }
        }

        public bool Remove<T>(string _key) where T : class
        {
            lock (SyncRoot)
            {
                return mObjects.Remove(Tuple.Create(typeof(T), _key));
            }
        }

        public void AddSource(string _full_path, object _object)
        {
            Add(mSources, _full_path, _object);
        }

        public void RemoveSource(string _full_path, object _object)
        {
            Remove(mSources, _full_path, _object);
        }

        public IReadOnlyList<object> GetObjectsOfSource(string _full_path)
        {
            return Get(mSources, _full_path);
        }

        public IReadOnlyList<string> GetSourcesUnder(string _folder)
        {
            lock (SyncRoot)
            {
                // Ordinal, case-sensitive prefix test on the stored path text: "C:\a" also matches
                // "C:\ab\f.txt".
                return mSources.Keys.Where(source => source.StartsWith(_folder, StringComparison.Ordinal)).ToArray();
            }
        }

        public void AddReferrer(string _uid, object _referrer)
        {
            Add(mReferrers, _uid, _referrer);
        }

        public void RemoveReferrer(string _uid, object _referrer)
        {
            Remove(mReferrers, _uid, _referrer);
        }

        public IReadOnlyList<object> GetReferrers(string _uid)
        {
            return Get(mReferrers, _uid);
        }

        private void Add(Dictionary<string, List<object>> _index, string _key, object _object)
        {
            lock (SyncRoot)
            {
                if (!_index.TryGetValue(_key, out List<object> objects))
                {
                    objects = new List<object>();
                    _index.Add(_key, objects);
                }
                // The same object added twice is kept once, so a single Remove drops it.
                if (!objects.Contains(_object))
                {
                    objects.Add(_object);
                }
            }
        }

        private void Remove(Dictionary<string, List<object>> _index, string _key, object _object)
        {
            lock (SyncRoot)
            {
                // An emptied list is dropped, so its key no longer shows up in GetSourcesUnder.
                if (_index.TryGetValue(_key, out List<object> objects) && objects.Remove(_object) && objects.Count == 0)
                {
                    _index.Remove(_key);
                }
            }
        }

        private IReadOnlyList<object> Get(Dictionary<string, List<object>> _index, string _key)
        {
            lock (SyncRoot)
            {
                if (_index.TryGetValue(_key, out List<object> objects))
                {
                    // A copy is returned so callers can enumerate it outside the lock while other
                    // threads change the index.
                    return objects.ToArray();
                }
                return new object[0];
            }
        }

        private readonly Dictionary<Tuple<Type, string>, object> mObjects = new Dictionary<Tuple<Type, string>, object>();
        private readonly Dictionary<string, List<object>> mSources = new Dictionary<string, List<object>>();
        private readonly Dictionary<string, List<object>> mReferrers = new Dictionary<string, List<object>>();
    }
}
