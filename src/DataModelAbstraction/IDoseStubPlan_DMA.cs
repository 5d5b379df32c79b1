namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored link from a dose to a placeholder plan (table DoseStubPlans).
    /// </summary>
    public interface IDoseStubPlan_DMA
    {
    }
}
