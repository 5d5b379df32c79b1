using System.Collections.Generic;

namespace BLCommon
{
    /// <summary>
    /// Collects the files read from each root folder while loading.
    /// </summary>
    public interface IFilePathCollector
    {
        /// <summary>
        /// Root folder to the relative paths read under it.
        /// </summary>
        IReadOnlyDictionary<string, IEnumerable<string>> ParsedFiles { get; }

        void AddParsedFile(string _root_folder, string _relative_path);
    }
}
