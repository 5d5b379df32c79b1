/*
 * Holds a reconstruction grid built from an ROI's contour points and answers volume, random-point
 * and corner queries from it. A PropertyChanged for "ContoursList" drops the current grid and
 * builds a new one on a background task. Queries wait up to 300 ms on a manual-reset event for
 * that build and return null or false if it does not finish in time. A shared lock and a drop
 * counter let an outdated build discard its own grid. RoiGeometryChanged is raised after each grid
 * that is kept. No grid is built at construction, so queries made before the first contour change
 * time out.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DM;
using MathNet.Spatial.Euclidean;
using Usuals;
using EventTools = Usuals.EventTools;
using System.Threading;

namespace BL
{
    public class RoiCalculationServices : IRoiCalculationServices, IDisposable
    {
        /// <summary>
        /// Starts unset. Each rebuild resets it, and it is set only after a kept grid has been
        /// stored; Dispose leaves it as it is.
        /// </summary>
        private ManualResetEvent GridServiceInitializationFinish { get; } 
            = new ManualResetEvent(false);
        /// <summary>
        /// Timeout in milliseconds passed to WaitOne by every query.
        /// </summary>
        private int MaximalServiceInitialization { get; } = 300;

        public RoiCalculationServices(IROI _roi, IReconstructionServiceFactory _serviceFactory)
        {
            // Incremented here and decremented only by the finalizer, so InstanceCount counts
            // objects not yet finalized, disposed ones included.
            Interlocked.Increment(ref mInstanceCount);

            ReconstructionServiceFactory = _serviceFactory;
            Roi = _roi;
            Roi.PropertyChanged += Roi_PropertyChanged;
        }

        public event EventHandler<EventTools.AddedEventArgs<IROI>> RoiGeometryChanged;

        ~RoiCalculationServices()
        {
            Interlocked.Decrement(ref mInstanceCount);
        }

        public bool ReconstructionAvailable
        {
            get {
                // False from the start of a rebuild until its task stores the new grid, and after
                // Dispose.
                return GridService != null;
            }
        }

        public static long InstanceCount
        {
            get {
                return mInstanceCount;
            }
        }

        public double? CalculateVolume()
        {
            double? ret = null;

            // Make sure reconstruction is ready
            if (GridServiceInitializationFinish.WaitOne(MaximalServiceInitialization))
            {
                // The event can be set while the grid is null, for example after Dispose. In that
                // case this returns null without waiting.
                ret = GridService?.CalculateVolume();
            }

            return ret;
        }

        public IList<Point3D> GetRandomROIPoints(uint _points_count)
        {
            IList<Point3D> ret = null;

            if (GridServiceInitializationFinish.WaitOne(MaximalServiceInitialization))
            {
                // The out value stays null when the wait times out or no grid is stored.
                GridService?.GetRandomROIPoints(_points_count, out ret);
            }

            return ret;
        }

        public bool GetCorners(out IList<Point3D> _Corners)
        {
            bool ret = false;
            _Corners = null;

            // Make sure reconstruction is ready
            if (GridServiceInitializationFinish.WaitOne(MaximalServiceInitialization))
            {
                // Get corners
                if (GridService != null)
                {
                    // Corners come straight from the grid; the result is false on a timeout or
                    // when no grid exists.
                    ret = GridService.GetCorners(out _Corners);
                }
            }

            return ret;
        }

        /// <summary>
        /// Dropping the old grid, resetting the event and reading the counter happen under one
        /// lock. The value read therefore identifies this rebuild. Example: two quick contour
        /// changes read 1 and 2. When the first task finishes, 1 != 2, so its grid is disposed and
        /// only the second one is kept.
        /// </summary>
        private void UpdateGridServices(IROI _roi)
        {
            long rebuild;
            lock (mGridServiceLock)
            {
                DisposeReconstructionServices();
                GridServiceInitializationFinish.Reset();
                rebuild = mRebuildCount;
            }

            // The event is set only after GridService is assigned, so a woken waiter sees the new
            // grid. Listeners are told last, and a volume read from the handler never waits.
            // A grid whose rebuild was overtaken by a newer one or by Dispose is disposed unused.
            Task.Run(() => {
                // The grid is built outside the lock, so queries and newer rebuilds are not
                // blocked while it is being reconstructed.
                var grid_service = CreateGridService(Roi);
                lock (mGridServiceLock)
                {
                    if (rebuild != mRebuildCount)
                    {
                        grid_service.Dispose();
                        return;
                    }
                    GridService = grid_service;
                    GridServiceInitializationFinish.Set();
                }
                // Raised outside the lock, so a handler that reads the volume finds the event
                // already set and does not wait.
                NotifyRoiGridChanged(_roi);
            });
        }

        private void NotifyRoiGridChanged(IROI _roi)
        {
            RoiGeometryChanged?.Invoke(this, new EventTools.AddedEventArgs<IROI>(_roi));
        }

        private void Roi_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs _e)
        {
            // Only the ROI held by this object can trigger a rebuild.
            if (sender != Roi)
            {
                return;
            }

            string property = _e.PropertyName;

            switch (property)
            {
                // Only a change to the contour list rebuilds the grid; every other property is
                // ignored.
                case @"ContoursList":

                    UpdateGridServices(Roi);

                    break;

                default:

                    break;
            }
        }

        private IReconstructionServiceFactory ReconstructionServiceFactory { get; }
        /// <summary>
        /// Set to null by Dispose. A build that starts afterwards sees no contours.
        /// </summary>
        private IROI Roi { get; set; }

        private ReconstructionService.IReconstructionService GridService { get; set; }
        private object mGridServiceLock = new object();
        /// <summary>
        /// Counts the drops of the grid, by each rebuild and by Dispose; a rebuild keeps its grid only when no
        /// drop came after its own.
        /// </summary>
        private long mRebuildCount;

        private ReconstructionService.IReconstructionService CreateGridService(IROI _roi)
        {
            var polylines = GetContourPolylines(_roi);
            var grid_serv = ReconstructionServiceFactory.CreateReconstructionService();
            // The polylines are a lazy iterator, so contour points are read when Initialize
            // consumes them, on the rebuild task.
            grid_serv.Initialize(polylines, -1d);
            return grid_serv;
        }

        private IEnumerable<IEnumerable<Point3D>> GetContourPolylines(IROI _roi)
        {
            if (_roi?.ContoursList != null)
            {
                foreach (IContour contour in _roi.ContoursList)
                {
                    // Each contour becomes one polyline. A null ROI or a null contour list yields
                    // no polylines.
                    yield return contour.Points;
                }
            }
        }

        private void DisposeReconstructionServices()
        {
            // Monitor locks are reentrant, so this also runs safely from UpdateGridServices while
            // that method holds the same lock.
            lock (mGridServiceLock)
            {
                // Incremented even when no grid exists. A Dispose during a pending build therefore
                // also makes that build discard its result.
                mRebuildCount++;
                if (GridService != null)
                {
                    var serv = GridService;
                    GridService = null;
                    serv.Dispose();
                }
            }
        }

        #region Dispose

        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Unsubscribing stops new rebuilds. A build already running is discarded
                    // through the counter incremented below.
                    Roi.PropertyChanged -= Roi_PropertyChanged;
                    Roi = null;

                    DisposeReconstructionServices();
                }

                // Set regardless of the argument, so repeated Dispose calls do nothing.
                disposedValue = true;
            }
        }
  
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        /// <summary>
        /// Shared by all instances and changed only through Interlocked.
        /// </summary>
        private static long mInstanceCount = 0;
    }
}
