namespace DM
{
    /// <summary>
    /// A file an object was read from.
    /// </summary>
    public interface IDataSourceInfo
    {
        /// <summary>
        /// The file's full path.
        /// </summary>
        string Source { get; }

        bool SourceAvailable { get; }
    }
}
