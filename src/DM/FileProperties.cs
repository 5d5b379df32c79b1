using System;

namespace DM
{
    /// <summary>
    /// A source file's path, size, time and checksum as stored with its object.
    /// </summary>
    public class FileProperties
    {
        public FilePath Path { get; set; } = new FilePath();

        public long Size { get; set; }

        public DateTime ModifiedAt { get; set; }

        public string CheckSum { get; set; }
    }
}
