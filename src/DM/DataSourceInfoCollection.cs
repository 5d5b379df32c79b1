using System;
using System.Collections.Generic;
using System.Linq;

namespace DM
{
    /// <summary>
    /// The files an object was read from; thread-safe.
    /// </summary>
    public class DataSourceInfoCollection : IDataSourceInfoCollection
    {
        /// <summary>
        /// A copy of the sources.
        /// </summary>
        public IList<IDataSourceInfo> Sources
        {
            get
            {
                lock (mSources)
                {
                    return mSources.ToList();
                }
            }
        }

        /// <summary>
        /// Adds a file; false when it is there already.
        /// </summary>
        public bool Add(string _full_path)
        {
            lock (mSources)
            {
                if (Contains(_full_path))
                {
                    return false;
                }
                mSources.Add(new DataSourceInfo(_full_path));
                return true;
            }
        }

        /// <summary>
        /// Removes a file; false when it is not there.
        /// </summary>
        public bool Remove(string _full_path)
        {
            lock (mSources)
            {
                return mSources.RemoveAll(source => string.Equals(source.Source, _full_path, StringComparison.Ordinal)) > 0;
            }
        }

        public bool Contains(string _full_path)
        {
            lock (mSources)
            {
                return mSources.Any(source => string.Equals(source.Source, _full_path, StringComparison.Ordinal));
            }
        }

        public int Count
        {
            get
            {
                lock (mSources)
                {
                    return mSources.Count;
                }
            }
        }

        private readonly List<IDataSourceInfo> mSources = new List<IDataSourceInfo>();
    }
}
