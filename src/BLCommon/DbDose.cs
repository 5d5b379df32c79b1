/*
 * Holds one stored object's dose details as an entity of the Entity Framework context, readable
 * through IDoseDMA. The nullable properties let a row leave frame of reference, position,
 * orientation, grid size, spacing and scaling unset.
 */
using System;
using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table Doses: the dose details of an object.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbDose : IDoseDMA
    {
        public long ID { get; set; }
        /// <summary>
        /// Not nullable, so every dose row belongs to exactly one stored object.
        /// </summary>
        public long ObjectID { get; set; }
        public long? FORID { get; set; }
        public string DoseType { get; set; }
        public string DoseComment { get; set; }
        /// <summary>
        /// Plain int and never null, like Units below, unlike the other numeric columns.
        /// </summary>
        public int DoseSummationType { get; set; }
        public DateTime? CreationDateTime { get; set; }
        public double? PositionX { get; set; }
        public double? PositionY { get; set; }
        public double? PositionZ { get; set; }
        public double? OrientationColumnX { get; set; }
        public double? OrientationColumnY { get; set; }
        public double? OrientationColumnZ { get; set; }
        public int? Columns { get; set; }
        public int? Rows { get; set; }
        public int? NumberOfFrames { get; set; }
        public double? PixelSpacingRow { get; set; }
        public double? PixelSpacingColumn { get; set; }
        public double? DoseGridScaling { get; set; }
        public int Units { get; set; }
    }
}
