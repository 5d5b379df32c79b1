namespace BL
{
    /// <summary>
    /// Keeps a region's volume current while it lives; it has no members of its own.
    /// </summary>
    public interface IRoiUpdater
    {
    }
}
