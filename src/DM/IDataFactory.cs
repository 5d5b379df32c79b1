namespace DM
{
    /// <summary>
    /// Creates data model objects for the business layer.
    /// </summary>
    public interface IDataFactory
    {
        IDVH CreateDVH(IROI _roi);
    }
}
