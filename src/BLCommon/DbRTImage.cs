using System;
using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table RTImages: the RT image details of an object.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbRTImage : IRTImageDMA
    {
        public long ID { get; set; }
        public long ObjectID { get; set; }
        public string RTImageDescription { get; set; }
        public string RTImageLabel { get; set; }
        public string RTImageType { get; set; }
        public DateTime? CreationDateTime { get; set; }
        public double? IsocenterPositionX { get; set; }
        public double? IsocenterPositionY { get; set; }
        public double? IsocenterPositionZ { get; set; }
    }
}
