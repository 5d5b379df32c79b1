using DM;

namespace Pop
{
    /// <summary>
    /// A change of a file under a watched root.
    /// </summary>
    public class FileSystemChange
    {
        /// <summary>
        /// What happened to the file.
        /// </summary>
        public enum ChangeType
        {
            CHANGED,
            CREATED,
            DELETED,
            RENAMED,
        }

        public ChangeType Change { get; set; }

        public FilePath Path { get; set; }

        /// <summary>
        /// The path before a rename; null for other changes.
        /// </summary>
        public FilePath PreviousPath { get; set; }
    }
}
