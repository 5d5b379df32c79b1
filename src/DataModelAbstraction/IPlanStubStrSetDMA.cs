namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored link from a plan to a placeholder structure set (table PlanStubStrSets).
    /// </summary>
    public interface IPlanStubStrSetDMA
    {
    }
}
