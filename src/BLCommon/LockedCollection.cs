/*
 * Guards a List<T> with a lock on that list, which every member holds for its whole operation, so
 * no call sees the list half changed. Enumeration copies the items under the lock and then walks
 * the copy. The collection may therefore change during a foreach without error, and the loop sees
 * the items as they were when it began. Add accepts duplicates; AddIfAbsent does not.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BLCommon
{
    /// <summary>
    /// A list behind a lock; enumeration walks a copy.
    /// </summary>
    public class LockedCollection<T> : ICollection<T>
    {
        public int Count
        {
            get
            {
                lock (mItems)
                {
                    return mItems.Count;
                }
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public void Add(T _item)
        {
            lock (mItems)
            {
                mItems.Add(_item);
            }
        }

        /// <summary>
        /// Adds the item unless it is there already; false when it was.
        /// </summary>
        public bool AddIfAbsent(T _item)
        {
            lock (mItems)
            {
                // The check and the add share one lock, so two threads adding an equal item cannot
                // both succeed; equality is that of T.
                if (mItems.Contains(_item))
                {
                    return false;
                }
                mItems.Add(_item);
                return true;
            }
        }

        public void Clear()
        {
            lock (mItems)
            {
                mItems.Clear();
            }
        }

        public bool Contains(T _item)
        {
            lock (mItems)
            {
                return mItems.Contains(_item);
            }
        }

        public void CopyTo(T[] _array, int _array_index)
        {
            lock (mItems)
            {
                mItems.CopyTo(_array, _array_index);
            }
        }

        /// <summary>
        /// A copy of the items, taken under one lock.
        /// </summary>
        public List<T> ToList()
        {
            lock (mItems)
            {
                return new List<T>(mItems);
            }
        }

        public bool Remove(T _item)
        {
            lock (mItems)
            {
                return mItems.Remove(_item);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (mItems)
            {
                // The array copy keeps later changes from invalidating the enumerator that is
                // handed out.
                return mItems.ToArray().AsEnumerable().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Also serves as the lock object; it never leaves the class.
        /// </summary>
        private readonly List<T> mItems = new List<T>();
    }
}
