namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored RT image (table RTImages).
    /// </summary>
    public interface IRTImageDMA
    {
    }
}
