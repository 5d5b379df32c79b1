using System.IO;

namespace DM
{
    /// <summary>
    /// A file an object was read from.
    /// </summary>
    public class DataSourceInfo : IDataSourceInfo
    {
        public DataSourceInfo(string _source)
        {
            Source = _source;
        }

        /// <summary>
        /// The file's full path.
        /// </summary>
        public string Source { get; }

        /// <summary>
        /// Whether the file exists now.
        /// </summary>
        public bool SourceAvailable
        {
            get
            {
                return File.Exists(Source);
            }
        }
    }
}
