namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored plan beam (table Beams).
    /// </summary>
    public interface IBeamDMA
    {
    }
}
