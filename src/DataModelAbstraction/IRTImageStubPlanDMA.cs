namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored link from an RT image to a placeholder plan (table RTImageStubPlans).
    /// </summary>
    public interface IRTImageStubPlanDMA
    {
    }
}
