using DM;

namespace BL
{
    /// <summary>
    /// Business logic class for management of DICOM treatment beams and control points (snapshots).
    /// </summary> 
    public class BeamDBL : IBeamDBL
    {
        #region Construction

        /// <summary>
        /// Constructs a beam business logic object.
        /// </summary>
        /// <param name="_data_factory">required data factory.</param>
        public BeamDBL(IDataFactory _data_factory)
        {
            DataFactory = _data_factory;
        }
        #endregion

        #region Public properties

        public IDataFactory DataFactory { get; }
        #endregion

        #region Public methods

        public BeamTechniqueType GetBeamTechnique(IBeam _beam)
        {
            return _beam.BeamTechnique;
        }
        #endregion
    }
}
