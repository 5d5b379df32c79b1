using System;
using System.Collections;
using System.Collections.Generic;

namespace Usuals
{
    /// <summary>
    /// Pairs kept once each, in the order they were first added.
    /// </summary>
    public class UniquePairs<T1, T2> : IEnumerable<Tuple<T1, T2>>
    {
        private readonly HashSet<Tuple<T1, T2>> mSeen = new HashSet<Tuple<T1, T2>>();
        private readonly List<Tuple<T1, T2>> mPairs = new List<Tuple<T1, T2>>();

        /// <summary>
        /// Adds the pair unless an equal one is already held; true when it was added.
        /// </summary>
        public bool AddPair(T1 _first, T2 _second)
        {
            var pair = Tuple.Create(_first, _second);
            if (!mSeen.Add(pair))
            {
                return false;
            }

            mPairs.Add(pair);
            return true;
        }

        /// <summary>
        /// The pairs in the order they were added.
        /// </summary>
        public IEnumerator<Tuple<T1, T2>> GetEnumerator()
        {
            return mPairs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
