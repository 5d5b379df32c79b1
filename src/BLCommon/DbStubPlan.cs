using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table StubPlans: a placeholder for a referenced plan not yet loaded.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbStubPlan : IStubPlanDMA
    {
        public long ID { get; set; }
        public string SOPInstanceUID { get; set; }
    }
}
