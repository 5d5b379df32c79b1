/*
 * Declares file-storage helpers: copying, existence checks, file name and extension parts, and
 * turning a name into a valid folder name.
 */
namespace BL {
    public interface IStorageServices {
        bool Copy(string _source_file, string _destination_file_path_format);
        bool Exists(string _source);
        string GetFileName(string _file_path);
        string GetFileNameWithoutExtension(string _file_name);
        string GetExtension(string _file_name);
        /// <summary>
        /// Reports success as a bool and returns the valid name through the out parameter.
        /// </summary>
        bool GetValidFolderName(string _folder_name, out string _valid_folder_name);
    }
}
