using System;

namespace BLCommon
{
    /// <summary>
    /// Row of table StructureSets: the structure set details of an object.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbStructureSet
    {
        public long ID { get; set; }
        public long ObjectID { get; set; }
        public DateTime? CreationDateTime { get; set; }
        public DateTime? StructureSetCreationDateTime { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The object (ObjectID).
        /// </summary>
        public virtual DbObject Object { get; set; }
    }
}
