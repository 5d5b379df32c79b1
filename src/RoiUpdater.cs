/*
 * Keeps an ROI's Volume in step with its calculation services. The volume is computed once at
 * construction and again each time the services report a geometry change for this ROI. Each update
 * first clears Volume to null and then fills it from a background task. That task can wait up to
 * the services' timeout and may store null.
 */
using DM;
using System.Threading.Tasks;
using Usuals;
using EventTools = Usuals.EventTools;
using System.Threading;

namespace BL
{
    public class RoiUpdater : IRoiUpdater
    {
        public RoiUpdater(
            IROI _roi,
            IRoiCalculationServices _roi_calculation_services)
        {
            // Decremented only by the finalizer, so the count includes instances that are
            // unreachable but not yet finalized.
            Interlocked.Increment(ref mInstanceCount);

            Roi = _roi;
            RoiCalculationServices = _roi_calculation_services;

            RoiCalculationServices.RoiGeometryChanged += RoiCalculationServices_RoiGeometryChanged;
            UpdateRoiVolume(Roi);
        }

        ~RoiUpdater()
        {
            Interlocked.Decrement(ref mInstanceCount);
        }

        public static long InstanceCount
        {
            get {
                return mInstanceCount;
            }
        }

        private IROI Roi { get; set; }
        private IRoiCalculationServices RoiCalculationServices { get; set; }

        private void UpdateRoiVolume(IROI _roi)
        {
            if (_roi == null)
            {
                return;
            }

            // Cleared synchronously so readers see no stale value while the new one is being
            // computed.
            _roi.Volume = null;

            Task.Run(() =>
            {
                _roi.Volume = RoiCalculationServices?.CalculateVolume();
            });
        }

        private void RoiCalculationServices_RoiGeometryChanged(object sender, EventTools.AddedEventArgs<IROI> e)
        {
            // Events for other ROIs are ignored; the comparison is by reference.
            if (e.ObjectAdded == Roi)
            {
                UpdateRoiVolume(Roi);
            }
        }

        private static long mInstanceCount;
    }
}
