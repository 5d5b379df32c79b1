namespace BLCommon
{
    /// <summary>
    /// Row of table FORs: a frame of reference.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbFOR
    {
        public long ID { get; set; }
        public string FrameOfReferenceUID { get; set; }
    }
}
