using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table DoseStubPlans: a link from a dose object to a placeholder plan.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbDoseStubPlan : IDoseStubPlan_DMA
    {
        public long DoseID { get; set; }
        public long StubPlanID { get; set; }

        /// <summary>
        /// The placeholder plan (StubPlanID).
        /// </summary>
        public virtual DbStubPlan StubPlan { get; set; }
    }
}
