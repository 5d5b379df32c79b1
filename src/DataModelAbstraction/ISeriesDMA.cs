namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored series (table Series).
    /// </summary>
    public interface ISeriesDMA
    {
    }
}
