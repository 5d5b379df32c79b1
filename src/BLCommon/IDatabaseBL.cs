namespace BLCommon
{
    /// <summary>
    /// The database services (filled in by the database part).
    /// </summary>
    public interface IDatabaseBL
    {
    }
}
