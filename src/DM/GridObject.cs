using MathNet.Spatial.Euclidean;

namespace DM
{
    /// <summary>
    /// A series object on a grid of pixels in the patient: an image slice or a dose grid.
    /// </summary>
    public abstract class GridObject : SeriesObject
    {
        protected GridObject(string _sop_instance_uid) : base(_sop_instance_uid)
        {
        }

        public IFrameOfReference FOR { get; set; }

        /// <summary>
        /// Centre of the first pixel (voxel), in patient mm.
        /// </summary>
        public Point3D Position { get; set; }

        public UnitVector3D OrientationRow { get; set; }

        public UnitVector3D OrientationColumn { get; set; }

        public int Colums { get; set; }

        public int Rows { get; set; }

        public double PixelSpacingRow { get; set; }

        public double PixelSpacingColumn { get; set; }
    }
}
