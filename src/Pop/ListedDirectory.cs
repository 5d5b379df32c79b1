namespace Pop
{
    /// <summary>
    /// A root folder to load from.
    /// </summary>
    public class ListedDirectory : IListedDirectory
    {
        public ListedDirectory(string _root_directory)
        {
            RootDirectory = _root_directory;
        }

        public string RootDirectory { get; }
    }
}
