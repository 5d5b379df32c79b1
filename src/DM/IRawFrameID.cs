namespace DM
{
    /// <summary>
    /// Identifies a frame of a data provider; compared by reference.
    /// </summary>
    public interface IRawFrameID
    {
    }
}
