using System.Collections.Generic;
using System.Linq;
using BLCommon;

namespace DM
{
    /// <summary>
    /// A beam of a plan with the beam doses that refer to it; thread-safe.
    /// </summary>
    public class Beam : IBeam
    {
        public Beam(int _beam_number, string _beam_name, string _beam_description, BeamType _beam_type, RadiationType _radiation_type, BeamTechniqueType _beam_technique)
        {
            BeamNumber = _beam_number;
            BeamName = _beam_name;
            BeamDescription = _beam_description;
            BeamType = _beam_type;
            RadiationType = _radiation_type;
            BeamTechnique = _beam_technique;
        }

        public int BeamNumber { get; }

        public string BeamName { get; }

        public string BeamDescription { get; }

        public BeamType BeamType { get; }

        public RadiationType RadiationType { get; }

        public BeamTechniqueType BeamTechnique { get; }

        /// <summary>
        /// A copy of the beam's doses (an ICollection).
        /// </summary>
        public IEnumerable<IDose> Doses => mDoses.ToList();

        public bool AddDose(IDose _dose) => mDoses.AddIfAbsent(_dose);

        public bool RemoveDose(IDose _dose) => mDoses.Remove(_dose);

        private readonly LockedCollection<IDose> mDoses = new LockedCollection<IDose>();
    }
}
