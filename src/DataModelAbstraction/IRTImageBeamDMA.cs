namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored RT image-to-beam link (table RTImageBeams).
    /// </summary>
    public interface IRTImageBeamDMA
    {
    }
}
