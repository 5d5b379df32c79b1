namespace DM
{
    /// <summary>
    /// A frame's id and its data.
    /// </summary>
    public struct Frame_ID_Data_Pair
    {
        public IRawFrameID id;

        public IRawFrameData raw_frame_data;
    }
}
