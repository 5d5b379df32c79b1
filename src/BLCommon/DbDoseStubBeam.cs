namespace BLCommon
{
    /// <summary>
    /// Row of table DoseStubBeams: a link from a dose object to a placeholder beam.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbDoseStubBeam
    {
        public long DoseID { get; set; }
        public long StubBeamID { get; set; }

        /// <summary>
        /// The placeholder beam (StubBeamID).
        /// </summary>
        public virtual DbStubBeam StubBeam { get; set; }
    }
}
