using System;
using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table Files: a stored source file, its path relative to its root folder.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbFile : IFileDMA
    {
        public long ID { get; set; }
        public long? RootFolderID { get; set; }
        public string Path { get; set; }
        public int? PathHash { get; set; }
        public DateTime? DateTime { get; set; }
        public DateTime? RealTimeStamp { get; set; }
        public long? Size { get; set; }
        public string Checksum { get; set; }
        public long? ObjectId { get; set; }
        public int? ParentFile { get; set; }

        /// <summary>
        /// The root folder (RootFolderID).
        /// </summary>
        public virtual DbFolder Folder { get; set; }

        /// <summary>
        /// The object read from the file (ObjectId).
        /// </summary>
        public virtual DbObject Object { get; set; }
    }
}
