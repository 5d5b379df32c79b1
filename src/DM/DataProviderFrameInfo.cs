namespace DM
{
    /// <summary>
    /// A frame's data, or the error that kept it from being read.
    /// </summary>
    public class DataProviderFrameInfo
    {
        public IRawFrameData FrameData { get; set; }

        public ErrorCode ErrorCode { get; set; }
    }
}
