using MathNet.Spatial.Euclidean;

namespace DM
{
    /// <summary>
    /// A CT or MR image.
    /// </summary>
    public interface IImage : ISeriesObject
    {
        IFrameOfReference FOR { get; }

        /// <summary>
        /// Centre of the first pixel, in patient mm.
        /// </summary>
        Point3D Position { get; }

        /// <summary>
        /// Direction along a row.
        /// </summary>
        UnitVector3D OrientationRow { get; }

        /// <summary>
        /// Direction along a column.
        /// </summary>
        UnitVector3D OrientationColumn { get; }

        int Colums { get; }

        int Rows { get; }

        /// <summary>
        /// Spacing between rows, i.e. the step along a column (DICOM PixelSpacing[0]).
        /// </summary>
        double PixelSpacingRow { get; }

        /// <summary>
        /// Spacing between columns, i.e. the step along a row (DICOM PixelSpacing[1]).
        /// </summary>
        double PixelSpacingColumn { get; }

        double? SliceLocation { get; }

        double? SliceThickness { get; }
    }
}
