/*
 * Abstract volume that leaves frame access and image production to derived classes and itself
 * computes a display range from the voxel data. UpdateMinMaxRange is the entry point: it builds a
 * histogram over every original frame with CalculateHistogram, then takes the 99% point from
 * SelectMaxFromHistogram as the upper bound. The range is computed once; while MinValue and
 * MaxValue are both set, later calls skip all work. DataUpdated is raised after the range is
 * stored, so subscribers can redraw.
 */
using DM;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Usuals;
using MathNet.Spatial.Euclidean;

namespace BL
{
    public abstract class BaseVolumeCube : IVolumeCube
    {
        private double? mMinValue;
        private double? mMaxValue;

        #region Abstract methods for the derived classes to implement
        public abstract DM.IFrameOfReference FOR
        {
            get;
            set;
        }

        public abstract void AddFrame(CoordinateSystem _position, IRawFrameID _frameID);

        public abstract double[] GetData(CoordinateSystem _3D_to_pixel, int _width, int _height);

        public abstract Task<double[]> GetDataAsync(CoordinateSystem _3D_to_pixel, int _width, 
            int _height, bool _try_again);

        public abstract double? GetDistanceToClosestFrame(CoordinateSystem _3D_to_pixel);

        public abstract ImageSource GetImageSource(CoordinateSystem _3D_to_pixel, double _width, 
            double _height, IColorPallete _color_pallete);

        public abstract ImageSourceInfo GetImageSource(CoordinateSystem _3D_to_pixel, double _width, 
            double _height, double WindowWidth, double WindowCenter);

        public abstract Task<ImageSourceInfo> GetImageSourceAsync(CoordinateSystem _3D_to_pixel, 
            double _width, double _height, double WindowWidth, double WindowCenter, bool _try_again);

        public abstract bool GetRawDataPositionAndSize(CoordinateSystem _3D_to_pixel, out int _width, 
            out int _height, out CoordinateSystem _original_frame_position);

        public abstract Task<RawDataAttributes<T>> GetRawDataPositionAndSizeAsync<T>
            (CoordinateSystem _3D_to_pixel, bool _try_again);

        public abstract double? GetValue(Point3D _pt3);

        public abstract double? GetValue3Linear(Point3D _pt3);

        public abstract bool IsInVolume(Point3D _p3D);

        public abstract IEnumerable<CoordinateSystem> OriginalPositions();
        #endregion

        #region IVolumeCube implementation

        public virtual event EventHandler DataUpdated;

        /// <summary>
        /// Set only by UpdateMinMaxRange, from the histogram's 99% point or, when none is found,
        /// the true data maximum.
        /// </summary>
        public virtual double? MaxValue
        {
            get => mMaxValue;
            private set
            {
                if (mMaxValue != value)
                {
                    mMaxValue = value;
                }
            }
        }

        public virtual double? MinValue
        {
            get => mMinValue;
            private set
            {
                if (mMinValue != value)
                {
                    mMinValue = value;
                }
            }
        }

        /// <summary>
        /// Raised with null event arguments.
        /// </summary>
        public virtual void NotifyDataUpdated() => DataUpdated?.Invoke(this, null);

        public virtual async Task<ImageSource> GetImageSourceAsync(CoordinateSystem _3D_to_pixel,
            double _width, double _height, IColorPallete _color_pallete, bool _try_again) =>
            await this.GetPalletedImageSourceAsync(_3D_to_pixel, _width, _height, _color_pallete, _try_again);
        #endregion


        /// <summary>
        /// Going over the volume in order to calculate the values (minimum and maximum)
        /// in order to generate a 2D image from the volume according to its maximum and mminimum value.
        /// </summary>
        /// <returns>whether the calculation was successfull or not</returns>
        public bool UpdateMinMaxRange()
        {
            // The lock keeps concurrent callers from building the histogram twice. A second caller
            // waits, then sees both values set and returns true at once.
            lock (mUpdateMinMaxLock)
            {
                if (MinValue == null || MaxValue == null)
                {
                    double min_value, max_value;

                    int[] histogram = CalculateHistogram(0, 1000, out min_value, out max_value);
                    // Null means the raw frame size was unavailable; the range stays null, so a
                    // later call tries again.
                    if (histogram == null)
                    {
                        return false;
                    }

                    int? idx = this.SelectMaxFromHistogram(histogram);
                    if (idx != null)
                    {
                        // The bin index is used directly as a value, which holds because bins
                        // start at 0 here.
                        max_value = idx.Value;
                    }

                    this.MinValue = min_value;
                    this.MaxValue = max_value;

                    this.NotifyDataUpdated();
                }
            }
            return true;
        }

        /// <summary>
        /// while in truth the actual values are between 0..meaningfull max value of the volume, 
        /// in fact the maximum we are interested in is much lower.
        /// Because for dicom imaging the bags are generally 1 apart, we don't want holes in the histogram.
        /// Because the number of bins can be assumed RELATIVLY small (compared to the number of voxels), 
        /// this calculation goes quickly. 
        /// </summary>
        /// <param name="_min_bag"></param>
        /// <param name="_max_bag"></param>
        /// <returns></returns>
        private int[] CalculateHistogram(int _min_bag, int _max_bag, out double _min_value, out double _max_value)
        {
            int original_width, original_height;
            double min = Double.MaxValue, max = Double.MinValue;
            _min_value = min;
            _max_value = max;
            object min_lock = new object();
            object max_lock = new object();
            // The first original frame's inverted position is only used to read the raw width and
            // height. Every frame is then read at that size.
            CoordinateSystem position = this.OriginalPositions().First().Invert();
            CoordinateSystem original_position = null;
            if (!this.GetRawDataPositionAndSize(position, out original_width, out original_height, out original_position))
            {
                return null;
            }
            int size = (original_width * original_height);
            int bags = (_max_bag - _min_bag + 1);
            // With 0 and 1000 there are 1001 bins, one per integer value.
            int[] histogram = new int[bags];

            // We assume that the levels at the borders is 0
            Parallel.ForEach(this.OriginalPositions(), position_3d =>
            {
                double[] data = this.GetData(position_3d.Invert(), original_width, original_height);

                double m = data.Max();
                // Frames are processed in parallel, so the running max and min are each guarded by
                // their own lock.
                lock (max_lock)
                {
                    if (m > max)
                        max = m;
                }

                m = data.Min();
                lock (min_lock)
                {
                    if (m < min)
                        min = m;
                }

                Parallel.For(0, size, i =>
                {
                    // Values are truncated and clamped: 37.8 goes to bin 37, -5 to bin 0, and 2500
                    // to bin 1000.
                    int index = (int)data[i];
                    if (index < _min_bag)
                    {
                        index = _min_bag;
                    }

                    if (index >= _max_bag)
                    {
                        index = _max_bag;
                    }

                    // Interlocked is needed because the inner loop increments shared bins from
                    // many threads.
                    Interlocked.Increment(ref histogram[index]);
                });
            });

            // These are the true extremes of the data, not clamped to the bin range.
            _min_value = min;
            _max_value = max;

            return histogram;
        }

        private int? SelectMaxFromHistogram(int[] _histogram)
        {
            if (_histogram == null)
            {
                return null;
            }

            int sum = _histogram.Sum();
            // The walk returns the first bin index at which the pixels in all lower bins already
            // exceed this count.
            sum = (int)(0.99 * sum); // try to find the maximum 1% out of all the number of pixels in the cube

            int count = 0, bag = 0;
            foreach (int c in _histogram)
            {
                // Example: bins [500, 495, 5] give a threshold of 990. Counts before each bin are
                // 0, 500 and 995, so 2 is returned. If the threshold is never passed before the
                // last bin is added, the result is null.
                if (count > sum)
                {
                    return bag;
                }

                count += c;
                bag++;
            }
            return null;
        }

        object mUpdateMinMaxLock = new object();
    }
}
