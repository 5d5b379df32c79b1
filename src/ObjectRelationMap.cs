/*
 * Links any key object to a set of related objects, holding at most one relation per requested
 * type T. A relation matches T when it "is T", so subtypes count. A key is dropped when its last
 * relation is removed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;

namespace BL
{
    public class ObjectRelationMap
    {
        private Dictionary<Object, HashSet<Object>> Dictionary
        {
            get;
            set;
        } = new Dictionary<object, HashSet<object>>();

        public ObjectRelationMap()
        {

        }

        /// <summary>
        /// Returns false when the key already holds an object that is T. Example: with a string
        /// stored, Add&lt;object&gt;(key, 5) fails because a string is an object, while
        /// Add&lt;int&gt;(key, 5) succeeds. A new key gets an empty set first, and a null key makes
        /// the Dictionary throw.
        /// </summary>
        public bool Add<T>(Object _key_object, T _relation_object)
        {
            HashSet<Object> list = null;
            if (Dictionary.TryGetValue(_key_object, out list) == false)
            {
                list = new HashSet<object>();
                Dictionary[_key_object] = list;
            }

            if (GetObject<T>(list).Any())
                return false;

            return ( list.Add(_relation_object) );
        }

        /// <summary>
        /// When several stored objects are T, the first one the HashSet yields is returned, and
        /// that order is not defined.
        /// </summary>
        public bool TryGetValue<T>(Object _key_object, out T _value)
        {
            _value = default(T);
            HashSet<Object> list = null;
            if (Dictionary.TryGetValue(_key_object, out list) == false)
                return false;

            IEnumerable<Object> objects = GetObject<T>(list);
            _value = objects.Any() ? (T)objects.First() : default(T);
            return (objects.Any());
        }

        public bool RemoveAllRelations(Object _key_object)
        {
            return (Dictionary.Remove(_key_object));
        }


        /// <summary>
        /// Removes one object that is T, then drops the key if its set is now empty. Returns false
        /// when the key is unknown or nothing matched.
        /// </summary>
        public bool Remove<T>(Object _key_object)
        {
            HashSet<Object> list = null;
            if (Dictionary.TryGetValue(_key_object, out list) == true)
            {
                Object relation_object = GetObject<T>(list).FirstOrDefault();
                var removed = list.Remove(relation_object);
                if (Dictionary[_key_object].Any() == false)
                {
                    Dictionary.Remove(_key_object);
                }

                return removed;
            }
            return false;
        }

        private IEnumerable<Object> GetObject<T>(HashSet<Object> _set)
        {
            return _set.Where(item => item is T);
        }
    }
}
