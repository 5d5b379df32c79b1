using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table PlanStrSets: a link from a plan object to its structure set object.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbPlanStrSet : IPlanStrSetDMA
    {
        public long PlanID { get; set; }
        public long StructureSetID { get; set; }
    }
}
