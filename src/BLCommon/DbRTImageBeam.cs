using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table RTImageBeams: a link from an RT image object to a beam.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbRTImageBeam : IRTImageBeamDMA
    {
        public long RTImageID { get; set; }
        public long BeamID { get; set; }

        /// <summary>
        /// The beam (BeamID).
        /// </summary>
        public virtual DbBeam Beam { get; set; }
    }
}
