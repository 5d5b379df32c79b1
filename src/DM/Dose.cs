using System.Collections.Generic;
using MathNet.Spatial.Euclidean;

namespace DM
{
    /// <summary>
    /// An RT dose grid, linked to the plan it refers to.
    /// </summary>
    public class Dose : SeriesObject, IDose
    {
        public Dose(string _sop_instance_uid) : base(_sop_instance_uid)
        {
        }

        public IFrameOfReference FOR { get; set; }

        /// <summary>
        /// Centre of the first voxel, in patient mm.
        /// </summary>
        public Point3D Position { get; set; }

        public UnitVector3D OrientationRow { get; set; }

        public UnitVector3D OrientationColumn { get; set; }

        public int Colums { get; set; }

        public int Rows { get; set; }

        public double PixelSpacingRow { get; set; }

        public double PixelSpacingColumn { get; set; }

        public int NumberOfFrames { get; set; }

        public IList<double> GridFrameOffsetVector { get; set; } = new double[0];

        public double? DoseGridScaling { get; set; }

        public SummationType DoseSummationType { get; set; } = SummationType.UNKNOWN;

        public DoseUnits Units { get; set; }

        public string DoseType { get; set; }

        public string DoseComment { get; set; }

        public IEnumerable<string> ReferencedPlanUIDs { get; set; } = new string[0];

        public IEnumerable<int> BeamNumbers { get; set; } = new int[0];

        public IDataProvider DataProvider { get; set; }

        /// <summary>
        /// The plan the dose refers to, a stub while the plan's file is not read.
        /// </summary>
        public IPlan Plan { get; set; }

        public IPlan GetPlan()
        {
            return Plan;
        }
    }
}
