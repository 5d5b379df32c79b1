namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored image (table Images).
    /// </summary>
    public interface IImageDMA
    {
    }
}
