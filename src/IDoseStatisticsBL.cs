/*
 * Declares dose-statistics operations on a plan: finding ROIs the dose does not cover, checking
 * whether DVHs are available or calculated, converting ROI volumes between relative and absolute
 * values, and producing histogram curves as 2D points.
 */
using DM;
using System.Collections.Generic;
using MathNet.Spatial.Euclidean;

namespace BL {
    public interface IDoseStatisticsBL {
        IEnumerable<IROI> GetRoisNotCoveredByDose(IPlan _plan);
        bool AllDvhAreCalculated(IPlan _plan);
        bool AnyDvhAvailable(IPlan _plan);
        bool CalculateDVHCumulative(IDVH _dvh, IPlan _plan, HistogamSettings _settings);
        /// <summary>
        /// The two conversions are counterparts for one ROI, and their nullable results let them
        /// report that no value is available.
        /// </summary>
        double? GetAbsoluteVolume(double _relative, IROI _roi);
        double? GetRelativeValue(double _absolute, IROI _roi);
        double? CalculateSignificantMaxDose(IEnumerable<Point2D> _data);
        IEnumerable<Point2D> GenerateRelativeHistorgamPoints(IDVH _dvh);
        IEnumerable<Point2D> GenerateAbsoluteHistorgamPoints(IDVH _dvh);
    }
}
