namespace DM
{
    /// <summary>
    /// A CT, MR or other image slice.
    /// </summary>
    public class Image : GridObject, IImage
    {
        public Image(string _sop_instance_uid) : base(_sop_instance_uid)
        {
        }

        public double? SliceLocation { get; set; }

        public double? SliceThickness { get; set; }
    }
}
