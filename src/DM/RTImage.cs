namespace DM
{
    /// <summary>
    /// An RT image of a plan's beam.
    /// </summary>
    public class RTImage : SeriesObject, IRTImage
    {
        public RTImage(string _sop_instance_uid) : base(_sop_instance_uid)
        {
        }

        public string RTImageLabel { get; set; }

        public string RTImageDescription { get; set; }

        /// <summary>
        /// The third value of Image Type, e.g. DRR or PORTAL.
        /// </summary>
        public string RTImageType { get; set; }

        public double? IsocenterPositionX { get; set; }

        public double? IsocenterPositionY { get; set; }

        public double? IsocenterPositionZ { get; set; }

        public string ReferencedPlanUID { get; set; }

        public int? BeamNumber { get; set; }

        /// <summary>
        /// The plan the image refers to, a stub while the plan's file is not read.
        /// </summary>
        public IPlan Plan { get; set; }
    }
}
