namespace BLCommon
{
    /// <summary>
    /// Row of table RTImageStubBeams: a link from an RT image object to a placeholder beam.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbRTImageStubBeam
    {
        public long RTImageID { get; set; }
        public long StubBeamID { get; set; }

        /// <summary>
        /// The placeholder beam (StubBeamID).
        /// </summary>
        public virtual DbStubBeam StubBeam { get; set; }
    }
}
