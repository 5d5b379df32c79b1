using System;
using System.Threading;

namespace Pop
{
    /// <summary>
    /// Gives object IDs from a counter or from a function.
    /// </summary>
    public class GeneratorID : IGeneratorID
    {
        /// <summary>
        /// IDs counting up from one after the given last ID.
        /// </summary>
        public GeneratorID(long _last_id = 0)
        {
            mLastID = _last_id;
            mGenerate = () => Interlocked.Increment(ref mLastID);
        }

        /// <summary>
        /// IDs from a function, e.g. IDataFramework.GenerateNewID; the function must be thread-safe.
        /// </summary>
        public GeneratorID(Func<long> _generate)
        {
            mGenerate = _generate;
        }

        public long GenerateNewID()
        {
            return mGenerate();
        }

        private readonly Func<long> mGenerate;
        private long mLastID;
    }
}
