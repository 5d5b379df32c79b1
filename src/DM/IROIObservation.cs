namespace DM
{
    /// <summary>
    /// An RT ROI observation.
    /// </summary>
    public interface IROIObservation
    {
        /// <summary>
        /// The DICOM RT ROI Interpreted Type, e.g. "PTV".
        /// </summary>
        string RTROIInterpretedType { get; }
    }
}
