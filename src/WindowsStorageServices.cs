/*
 * Windows file helpers: a copy that never overwrites, an existence test for files or folders,
 * wrappers over Path, and cleanup of folder names. Copy creates the destination folder when needed
 * and retries under numbered names while the chosen file exists.
 */
using System;
using System.IO;
using Log;
namespace BL
{
    public class WindowsStorageServices : IStorageServices
    {
        /// <summary>
        /// The destination is a format string. {0} is filled with "" first, then "_02", "_03" and
        /// so on after each name clash, so existing files are never overwritten. Returns false
        /// when the source is missing or the copy fails otherwise.
        /// </summary>
        public bool Copy(string _source_file, string _destination_file_path_format)
        {
            if(File.Exists(_source_file) == false)
            {
                return false;
            }
            // The destination folder is taken from the name formatted with an empty suffix and is
            // created when missing.
            FileInfo fi = new FileInfo(string.Format(_destination_file_path_format, ""));

            var directory = fi.Directory.FullName;
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var destination_file = string.Format(_destination_file_path_format,"");

            // Starts at 1 so the first retry gets "_02": a format of out/img{0}.dcm tries img.dcm,
            // then img_02.dcm, img_03.dcm and so on; past 99 the suffix grows to three digits.
            int trial = 1;
            // The loop stops when a copy succeeds or fails with no file at the destination.
            while (true)
            {
                try
                {
                    File.Copy(_source_file, destination_file);
                    break;
                }
                catch (IOException ex)
                {
                    LogManager.GetLogger().Error(ex);
                    // An IOException with no file at the destination is no name clash, so the copy
                    // gives up. Other exception types are not caught and reach the caller.
                    if (!File.Exists(destination_file))
                    {
                        return false;
                    }
                    trial += 1;
                    destination_file = string.Format(_destination_file_path_format, "_" + trial.ToString("00"));
                }                
            }

            return true;
        }

        /// <summary>
        /// True for an existing folder or an existing file.
        /// </summary>
        public bool Exists(string _source)
        {
            if (Directory.Exists(_source))
            {
                return true;
            }

            if(File.Exists(_source))
            {
                return true;
            }
            return false;
        }

        public string GetFileName(string _file_path)
        {
            return Path.GetFileName(_file_path);
        }

        public string GetFileNameWithoutExtension(string _file_name)
        {
            return Path.GetFileNameWithoutExtension(_file_name);
        }

        public string GetExtension(string _file_name)
        {
            return Path.GetExtension(_file_name);
        }

        /// <summary>
        /// Removes every character not allowed in a Windows file name, so "a:b" gives "ab". Returns
        /// false, with an empty out value, for null input or when nothing is left.
        /// </summary>
        public bool GetValidFolderName(string _folder_name, out string _valid_folder_name)
        {
            _valid_folder_name = "";
            if(_folder_name == null)
            {
                return false;
            }
            var folder = _folder_name;
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                folder = folder.Replace(c.ToString(), string.Empty);
            }
            if (folder.Length == 0)
            {
                return false;
            }
            _valid_folder_name = folder;
            return true;
        }
    }
}
