using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table RTImagePlans: a link from an RT image object to a plan object.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbRTImagePlan : IRTImagePlanDMA
    {
        public long RTImageID { get; set; }
        public long PlanID { get; set; }
    }
}
