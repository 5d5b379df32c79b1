namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored plan-to-structure set link (table PlanStrSets).
    /// </summary>
    public interface IPlanStrSetDMA
    {
    }
}
