using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table Beams: a beam of a plan object.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbBeam : IBeamDMA
    {
        public long ID { get; set; }
        public long PlanObjectID { get; set; }
        public int? Number { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int BeamTechniqueType { get; set; }
        public int DicomBeamType { get; set; }
        public int RadiationType { get; set; }
    }
}
