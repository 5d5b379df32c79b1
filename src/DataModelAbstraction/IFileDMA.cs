namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored source file (table Files).
    /// </summary>
    public interface IFileDMA
    {
    }
}
