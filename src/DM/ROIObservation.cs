namespace DM
{
    /// <summary>
    /// An RT ROI observation.
    /// </summary>
    public class ROIObservation : IROIObservation
    {
        public ROIObservation(string _rt_roi_interpreted_type)
        {
            RTROIInterpretedType = _rt_roi_interpreted_type;
        }

        /// <summary>
        /// The DICOM RT ROI Interpreted Type, e.g. "PTV".
        /// </summary>
        public string RTROIInterpretedType { get; }
    }
}
