/*
 * Keeps one calculation-services object per ROI. It is created through the injected factory on the
 * first request and disposed when the ROI is released. A single lock guards the map, so concurrent
 * requests for the same ROI get the same instance, and a release cannot interleave with a
 * creation. ROIs are matched by the dictionary's default equality for IROI.
 */
using System.Collections.Generic;
using DM;

namespace BL
{
    public class RoiCalculationManager : IRoiCalculationManager
    {
        public RoiCalculationManager(IBLRoiClassFactory _bl_calss_factory)
        {
            BLClassFactory = _bl_calss_factory;
        }

        public IRoiCalculationServices GetRoiCalculationServices(IROI _roi)
        {
            IRoiCalculationServices ret = null;

            lock (mMapRoiToServiceLock)
            {
                if (!mMapRoiToService.TryGetValue(_roi, out ret))
                {
                    // The new services object is stored before it is returned, so every later
                    // caller gets this same instance until ReleaseRoi removes it.
                    mMapRoiToService[_roi] = BLClassFactory.CreateRoiCalculationServices(_roi);
                    ret = mMapRoiToService[_roi];
                }
            }

            return ret;
        }

        public void ReleaseRoi(IROI _roi)
        {
            IRoiCalculationServices roi_service = null;

            lock (mMapRoiToServiceLock)
            {
                if (mMapRoiToService.TryGetValue(_roi, out roi_service))
                {
                    roi_service = mMapRoiToService[_roi];
                    mMapRoiToService.Remove(_roi);
                    // Disposal happens inside the lock. A concurrent request for the same ROI
                    // waits until it finishes and then gets a freshly created instance.
                    roi_service.Dispose();
                }
            }
        }

        private IDictionary<IROI, IRoiCalculationServices> mMapRoiToService = new Dictionary<IROI, IRoiCalculationServices>();
        private object mMapRoiToServiceLock = new object();

        private IBLRoiClassFactory BLClassFactory { get; set; }
    }
}
