using System.Collections.Generic;
using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table Objects: a stored DICOM object with its XML data.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbObject : IObjectDMA
    {
        /// <summary>
        /// Starts with empty collections.
        /// </summary>
        public DbObject()
        {
            Files = new HashSet<DbFile>();
        }

        public long ID { get; set; }
        public string SOPClassUID { get; set; }
        public string SOPInstanceUID { get; set; }
        public string Modality { get; set; }
        public string Data { get; set; }
        public long? PatientID { get; set; }
        public long? SeriesID { get; set; }

        /// <summary>
        /// The files the object was read from.
        /// </summary>
        public virtual ICollection<DbFile> Files { get; set; }
    }
}
