/*
 * Holds one region of interest of a structure set. Its number, name and observations are fixed at
 * construction, while the contours and volume are set later. Contours are replaced as a whole new
 * array through a volatile field, and each replacement marks them initialized and notifies
 * listeners. The volume sits behind a lock because a nullable double cannot be declared volatile.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DM
{
    /// <summary>
    /// A region of interest of a structure set; its contours are loaded as additional data.
    /// </summary>
    public class ROI : IROI
    {
        public ROI(IStructureSet _structure_set, int _roi_number, string _roi_name, IEnumerable<IROIObservation> _observations)
        {
            StructureSet = _structure_set;
            ROINumber = _roi_number;
            ROIName = _roi_name;
            // Copies the observations into an array, so later changes to the caller's sequence do
            // not reach this ROI; a null sequence throws here.
            ROIObservationsList = _observations.ToArray();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IStructureSet StructureSet { get; }

        public int ROINumber { get; }

        public string ROIName { get; }

        /// <summary>
        /// The contours; setting them marks the contours initialized and raises PropertyChanged("ContoursList").
        /// </summary>
        public IEnumerable<IContour> ContoursList
        {
            get
            {
                return mContoursList;
            }
            set
            {
                // A null value is stored as an empty array, so the getter never returns null.
                mContoursList = value?.ToArray() ?? new IContour[0];
                ContoursInitialized = true;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ContoursList)));
            }
        }

        public bool ContoursInitialized
        {
            get
            {
                return mContoursInitialized;
            }
            // DataFramework sets this back to false when it cancels and releases an
            // additional-data load, so the contours count as not loaded again.
            internal set
            {
                mContoursInitialized = value;
            }
        }

        public IReadOnlyCollection<IROIObservation> ROIObservationsList { get; }

        /// <summary>
        /// Volume in mm³, null while not calculated.
        /// </summary>
        public double? Volume
        {
            get
            {
                lock (mLock)
                {
                    return mVolume;
                }
            }
            set
            {
                lock (mLock)
                {
                    mVolume = value;
                }
            }
        }

        private readonly object mLock = new object();
        private double? mVolume;
        private volatile IContour[] mContoursList = new IContour[0];
        private volatile bool mContoursInitialized;
    }
}
