using System.Collections.Generic;

namespace DM
{
    /// <summary>
    /// A beam of a plan.
    /// </summary>
    public interface IBeam
    {
        int BeamNumber { get; }

        string BeamName { get; }

        string BeamDescription { get; }

        BeamType BeamType { get; }

        RadiationType RadiationType { get; }

        BeamTechniqueType BeamTechnique { get; }

        /// <summary>
        /// The doses of this beam.
        /// </summary>
        IEnumerable<IDose> Doses { get; }
    }
}
