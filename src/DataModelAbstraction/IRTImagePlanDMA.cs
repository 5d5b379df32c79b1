namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored RT image-to-plan link (table RTImagePlans).
    /// </summary>
    public interface IRTImagePlanDMA
    {
    }
}
