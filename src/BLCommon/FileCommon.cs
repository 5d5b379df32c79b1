using System.IO;

namespace BLCommon
{
    /// <summary>
    /// Path helpers shared by the folder settings and the folder watcher.
    /// </summary>
    public static class FileCommon
    {
        /// <summary>
        /// Returns the path ending with a directory separator; an empty or null path is returned as it is.
        /// </summary>
        public static string EndPathBySeparator(string _path)
        {
            if (string.IsNullOrEmpty(_path) || Path.EndsInDirectorySeparator(_path))
            {
                return _path;
            }
            return _path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Returns the path of the file relative to the root folder.
        /// </summary>
        public static string GetRelativePath(string _root, string _full_path)
        {
            return Path.GetRelativePath(_root, _full_path);
        }
    }
}
