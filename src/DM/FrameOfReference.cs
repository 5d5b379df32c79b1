namespace DM
{
    /// <summary>
    /// A frame of reference; the data model holds one instance per UID.
    /// </summary>
    public class FrameOfReference : IFrameOfReference
    {
        public FrameOfReference(string _frame_of_reference_uid)
        {
            FrameOfReferenceUID = _frame_of_reference_uid;
        }

        public string FrameOfReferenceUID { get; }
    }
}
