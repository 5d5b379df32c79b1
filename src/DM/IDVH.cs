using System.Collections.Generic;

namespace DM
{
    /// <summary>
    /// A dose-volume histogram of a ROI in a plan's dose.
    /// </summary>
    public interface IDVH
    {
        IROI Roi { get; }

        bool RoiCoveredByDose { get; set; }

        DVH_CALCULATION_STATE CalculationState { get; set; }

        int BinsCount { get; set; }

        double BinSize { get; set; }

        uint SamplesCount { get; set; }

        double LowerBound { get; set; }

        DoseUnits DoseUnits { get; set; }

        IEnumerable<uint> CumulativeHistogram { get; set; }
    }
}
