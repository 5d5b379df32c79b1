using System.Collections.Generic;
using System.ComponentModel;

namespace DM
{
    /// <summary>
    /// A region of interest; setting its contours raises PropertyChanged("ContoursList").
    /// </summary>
    public interface IROI : INotifyPropertyChanged
    {
        IStructureSet StructureSet { get; }

        int ROINumber { get; }

        string ROIName { get; }

        IEnumerable<IContour> ContoursList { get; }

        bool ContoursInitialized { get; }

        IReadOnlyCollection<IROIObservation> ROIObservationsList { get; }

        /// <summary>
        /// Volume in mm³, null while not calculated.
        /// </summary>
        double? Volume { get; set; }
    }
}
