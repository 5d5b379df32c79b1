namespace DM
{
    /// <summary>
    /// A frame of reference; the data model holds one instance per UID.
    /// </summary>
    public interface IFrameOfReference
    {
        string FrameOfReferenceUID { get; }
    }
}
