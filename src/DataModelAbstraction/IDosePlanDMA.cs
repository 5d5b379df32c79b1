namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored dose-to-plan link (table DosePlans).
    /// </summary>
    public interface IDosePlanDMA
    {
    }
}
