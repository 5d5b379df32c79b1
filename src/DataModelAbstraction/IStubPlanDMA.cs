namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored placeholder for a referenced plan not yet loaded (table StubPlans).
    /// </summary>
    public interface IStubPlanDMA
    {
    }
}
