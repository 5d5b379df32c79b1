using System;
using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table Folders: a watched root folder.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbFolder : IFolderDMA
    {
        public long ID { get; set; }
        public string SymbolicName { get; set; }
        public string Path { get; set; }
        public int? PathHash { get; set; }
        public bool? Active { get; set; }
        public int? LockedState { get; set; }
        public DateTime? LockedSince { get; set; }
    }
}
