using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table PlanStubStrSets: a link from a plan object to a placeholder structure set.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbPlanStubStrSet : IPlanStubStrSetDMA
    {
        public long PlanID { get; set; }
        public long StubStructureSetID { get; set; }

        /// <summary>
        /// The placeholder structure set (StubStructureSetID).
        /// </summary>
        public virtual DbStubStrSet StubStrSet { get; set; }
    }
}
