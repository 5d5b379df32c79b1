namespace Pop
{
    /// <summary>
    /// A root folder to load from.
    /// </summary>
    public interface IListedDirectory
    {
        /// <summary>
        /// The folder's path.
        /// </summary>
        string RootDirectory { get; }
    }
}
