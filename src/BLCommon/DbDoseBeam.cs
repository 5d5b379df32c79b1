using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table DoseBeams: a link from a dose object to a beam.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbDoseBeam : IDoseBeamDMA
    {
        public long DoseID { get; set; }
        public long BeamID { get; set; }

        /// <summary>
        /// The beam (BeamID).
        /// </summary>
        public virtual DbBeam Beam { get; set; }
    }
}
