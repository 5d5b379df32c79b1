namespace DM
{
    /// <summary>
    /// A file's path as a root folder and a path relative to it.
    /// </summary>
    public class FilePath
    {
        public FilePath()
        {
        }

        public FilePath(string _root, string _relative)
        {
            Root = _root;
            Relative = _relative;
        }

        public string Root { get; set; }

        public string Relative { get; set; }

        /// <summary>
        /// The root and the relative path joined.
        /// </summary>
        public string FullPath()
        {
            return System.IO.Path.Combine(Root ?? string.Empty, Relative ?? string.Empty);
        }
    }
}
