using System.Collections.Generic;
using System.Linq;

namespace BLCommon
{
    /// <summary>
    /// Collects the files read from each root folder while loading; thread-safe.
    /// </summary>
    public class FilePathCollector : IFilePathCollector
    {
        /// <summary>
        /// A copy: root folder to the relative paths read under it.
        /// </summary>
        public IReadOnlyDictionary<string, IEnumerable<string>> ParsedFiles
        {
            get
            {
                lock (mParsedFiles)
                {
                    return mParsedFiles.ToDictionary(pair => pair.Key, pair => (IEnumerable<string>)pair.Value.ToArray());
                }
            }
        }

        public void AddParsedFile(string _root_folder, string _relative_path)
        {
            lock (mParsedFiles)
            {
                if (!mParsedFiles.TryGetValue(_root_folder, out HashSet<string> files))
                {
                    files = new HashSet<string>();
                    mParsedFiles.Add(_root_folder, files);
                }
                files.Add(_relative_path);
            }
        }

        private readonly Dictionary<string, HashSet<string>> mParsedFiles = new Dictionary<string, HashSet<string>>();
    }
}
