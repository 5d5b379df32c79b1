namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored dose (table Doses).
    /// </summary>
    public interface IDoseDMA
    {
    }
}
