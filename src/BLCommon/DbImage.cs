using System;
using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table Images: the image details of an object.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbImage : IImageDMA
    {
        public long ID { get; set; }
        public long ObjectID { get; set; }
        public int? ImgColumns { get; set; }
        public int? ImgRows { get; set; }
        public long? FORID { get; set; }
        public DateTime? CreationDateTime { get; set; }
        public double? PositionX { get; set; }
        public double? PositionY { get; set; }
        public double? PositionZ { get; set; }
        public double? RowX { get; set; }
        public double? RowY { get; set; }
        public double? RowZ { get; set; }
        public double? ColumnX { get; set; }
        public double? ColumnY { get; set; }
        public double? ColumnZ { get; set; }
        public double? PixelSpacingX { get; set; }
        public double? PixelSpacingY { get; set; }
        public double? SliceLocation { get; set; }
        public double? SliceThickness { get; set; }

        /// <summary>
        /// The object (ObjectID).
        /// </summary>
        public virtual DbObject Object { get; set; }
    }
}
