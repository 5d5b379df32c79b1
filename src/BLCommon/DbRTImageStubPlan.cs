using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table RTImageStubPlans: a link from an RT image object to a placeholder plan.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbRTImageStubPlan : IRTImageStubPlanDMA
    {
        public long RTImageID { get; set; }
        public long StubPlanID { get; set; }

        /// <summary>
        /// The placeholder plan (StubPlanID).
        /// </summary>
        public virtual DbStubPlan StubPlan { get; set; }
    }
}
