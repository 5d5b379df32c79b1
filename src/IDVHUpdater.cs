namespace BL
{
    /// <summary>
    /// Keeps the dose-volume histogram of a region in a plan current while it lives; it has no members of its own.
    /// </summary>
    public interface IDVHUpdater
    {
    }
}
