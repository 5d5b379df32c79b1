/*
 * Hands out calculation services for each ROI and releases them by ROI.
 */
using DM;

namespace BL {
    public interface IRoiCalculationManager {
        IRoiCalculationServices GetRoiCalculationServices(IROI _roi);
        void ReleaseRoi(IROI _roi);
    }
}
