namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored placeholder for a referenced image not yet loaded (table StubImages).
    /// </summary>
    public interface IStubImageDMA
    {
    }
}
