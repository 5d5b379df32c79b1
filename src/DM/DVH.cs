using System.Collections.Generic;
using System.Linq;

namespace DM
{
    /// <summary>
    /// A dose-volume histogram of a ROI; starts as NOT_EXIST.
    /// </summary>
    public class DVH : IDVH
    {
        public DVH(IROI _roi)
        {
            Roi = _roi;
        }

        public IROI Roi { get; }

        public bool RoiCoveredByDose { get; set; }

        public DVH_CALCULATION_STATE CalculationState { get; set; } = DVH_CALCULATION_STATE.NOT_EXIST;

        public int BinsCount { get; set; }

        public double BinSize { get; set; }

        public uint SamplesCount { get; set; }

        public double LowerBound { get; set; }

        public DoseUnits DoseUnits { get; set; }

        /// <summary>
        /// The cumulative counts; a set sequence is stored as an array.
        /// </summary>
        public IEnumerable<uint> CumulativeHistogram
        {
            get
            {
                return mCumulativeHistogram;
            }
            set
            {
                mCumulativeHistogram = value?.ToArray();
            }
        }

        private volatile uint[] mCumulativeHistogram;
    }
}
