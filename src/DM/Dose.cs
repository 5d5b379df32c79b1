using System.Collections.Generic;

namespace DM
{
    /// <summary>
    /// An RT dose grid, linked to the plan it refers to.
    /// </summary>
    public class Dose : GridObject, IDose
    {
        public Dose(string _sop_instance_uid) : base(_sop_instance_uid)
        {
        }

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
