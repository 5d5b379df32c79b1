using MathNet.Spatial.Euclidean;

namespace DM
{
    /// <summary>
    /// A CT, MR or other image slice.
    /// </summary>
    public class Image : SeriesObject, IImage
    {
        public Image(string _sop_instance_uid) : base(_sop_instance_uid)
        {
        }

        public IFrameOfReference FOR { get; set; }

        /// <summary>
        /// Centre of the first pixel, in patient mm.
        /// </summary>
        public Point3D Position { get; set; }

        public UnitVector3D OrientationRow { get; set; }

        public UnitVector3D OrientationColumn { get; set; }

        public int Colums { get; set; }

        public int Rows { get; set; }

        public double PixelSpacingRow { get; set; }

        public double PixelSpacingColumn { get; set; }

        public double? SliceLocation { get; set; }

        public double? SliceThickness { get; set; }
    }
}
