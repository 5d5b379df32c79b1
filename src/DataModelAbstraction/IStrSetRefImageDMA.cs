namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored structure set-to-referenced image link (table StrSetRefImages).
    /// </summary>
    public interface IStrSetRefImageDMA
    {
    }
}
