/*
 * Exposes a data factory and gives the technique type of a beam.
 */
using DM;
namespace BL
{
    public interface IBeamDBL
    {
        IDataFactory DataFactory { get; }

        DM.BeamTechniqueType GetBeamTechnique(IBeam _beam);
    }
}
