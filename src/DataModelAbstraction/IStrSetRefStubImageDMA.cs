namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored link from a structure set to a placeholder image (table StrSetRefStubImages).
    /// </summary>
    public interface IStrSetRefStubImageDMA
    {
    }
}
