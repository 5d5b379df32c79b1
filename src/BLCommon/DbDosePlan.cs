using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table DosePlans: a link from a dose object to a plan object.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbDosePlan : IDosePlanDMA
    {
        public long DoseID { get; set; }
        public long PlanID { get; set; }
    }
}
