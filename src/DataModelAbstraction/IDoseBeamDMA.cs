namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored dose-to-beam link (table DoseBeams).
    /// </summary>
    public interface IDoseBeamDMA
    {
    }
}
