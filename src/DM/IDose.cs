using System.Collections.Generic;
using MathNet.Spatial.Euclidean;

namespace DM
{
    /// <summary>
    /// An RT dose grid.
    /// </summary>
    public interface IDose : ISeriesObject
    {
        IFrameOfReference FOR { get; }

        /// <summary>
        /// Centre of the first voxel, in patient mm.
        /// </summary>
        Point3D Position { get; }

        UnitVector3D OrientationRow { get; }

        UnitVector3D OrientationColumn { get; }

        int Colums { get; }

        int Rows { get; }

        /// <summary>
        /// Spacing between rows (DICOM PixelSpacing[0]).
        /// </summary>
        double PixelSpacingRow { get; }

        /// <summary>
        /// Spacing between columns (DICOM PixelSpacing[1]).
        /// </summary>
        double PixelSpacingColumn { get; }

        int NumberOfFrames { get; }

        IList<double> GridFrameOffsetVector { get; }

        double? DoseGridScaling { get; }

        SummationType DoseSummationType { get; }

        DoseUnits Units { get; }

        string DoseType { get; }

        string DoseComment { get; }

        IEnumerable<string> ReferencedPlanUIDs { get; }

        /// <summary>
        /// The numbers of the beams a beam dose refers to.
        /// </summary>
        IEnumerable<int> BeamNumbers { get; }

        /// <summary>
        /// The provider of the dose's frame data, set by the dose logic.
        /// </summary>
        IDataProvider DataProvider { get; set; }

        /// <summary>
        /// The plan the dose refers to; the same instance for a plan dose and its beam doses.
        /// </summary>
        IPlan GetPlan();
    }
}
