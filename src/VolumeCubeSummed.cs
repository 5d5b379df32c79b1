/*
 * A volume cube that shows several cubes as one whose values are their sum. Point values and slice
 * data are added across all cubes, and one cube without a value or data makes the whole result
 * null. Geometry (frame of reference, original positions, raw frame size, volume test, distance to
 * frame) is read from the first cube only, while a frame of reference or frame set here reaches
 * each cube. Summed slices are cached per view and size, and images come from the palette
 * rendering extension methods, which call back into this class's geometry and data methods.
 */
using DM;
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using System.Threading.Tasks;
using Usuals;

namespace BL
{
    public class VolumeCubeSummed : BaseVolumeCube
    {
        /// <summary>
        /// Summed slices are cached by view coordinate system, width and height. Frames are summed
        /// in parallel by the range update, so the cache takes concurrent callers.
        /// </summary>
        private ConcurrentDictionary<(CoordinateSystem, int, int), double[]> mSumDataCache = new ConcurrentDictionary<(CoordinateSystem, int, int), double[]>();

        /// <summary>
        /// The sequence is read once into the own collection; its order counts, because index 0
        /// supplies all geometry.
        /// </summary>
        public VolumeCubeSummed(IEnumerable<IVolumeCube> _cubes)
        {
            foreach(var c in _cubes)
            {
                VolumeCubes.Add(c);
            }
        }

        public override IFrameOfReference FOR
        {
            get
            {
                // Null with no cubes, and also when the first entry is null.
                if (VolumeCubes.Count > 0)
                {
                    return VolumeCubes[0]?.FOR;
                }
                return null;
            }
            set
            {
                // The summed cubes share one frame of reference, so each one is given it.
                foreach (var vc in VolumeCubes)
                {
                    vc.FOR = value;
                }
            }
        }

        /// <summary>
        /// A frame is added to every summed cube.
        /// </summary>
        public override void AddFrame(CoordinateSystem _position, IRawFrameID _frameID)
        {
            foreach (var vc in VolumeCubes)
            {
                vc.AddFrame(_position, _frameID);
            }
        }

        /// <summary>
        /// The extension method calls back into GetRawDataPositionAndSize, GetData and the value
        /// range of this cube, so the summed values are what gets coloured.
        /// </summary>
        public override ImageSource GetImageSource(CoordinateSystem _3D_to_pixel, double _width, double _height, IColorPallete _color_pallete)
        {
            return this.GetPalletedImageSource(_3D_to_pixel, _width, _height, _color_pallete);
        }

        /// <summary>
        /// A sum has no stored frame to window, so the summed values are drawn in grey through the
        /// palette path, over the cube's value range; the window is not applied.
        /// </summary>
        public override ImageSourceInfo GetImageSource(CoordinateSystem _3D_to_pixel, double _width, double _height, double WindowWidth, double WindowCenter)
        {
            ImageSource image_source = this.GetPalletedImageSource(_3D_to_pixel, _width, _height, new ColorPalleteDose { ColorPallete = ColorPalette.EGray });
            return new ImageSourceInfo { ErrorCode = image_source == null ? ErrorCode.NoData : ErrorCode.None, ImageSource = image_source };
        }

        public override async Task<ImageSourceInfo> GetImageSourceAsync(CoordinateSystem _3D_to_pixel, double _width, double _height, double WindowWidth, double WindowCenter, bool _try_again)
        {
            // Uses GetDataAsync, so it shares the slice cache with the synchronous path.
            ImageSource image_source = await this.GetPalletedImageSourceAsync(_3D_to_pixel, _width, _height, new ColorPalleteDose { ColorPallete = ColorPalette.EGray }, _try_again);
            return new ImageSourceInfo { ErrorCode = image_source == null ? ErrorCode.NoData : ErrorCode.None, ImageSource = image_source };
        }

        /// <summary>
        /// Example: cubes giving 1.5 and 2.0 return 3.5; if the second gives no value the result is
        /// null. With no cubes the result is 0.
        /// </summary>
        public override double? GetValue(Point3D _pt3)
        {
            double sum = 0;
            double? value = null;
            foreach (var vc in VolumeCubes)
            {
                value = vc.GetValue(_pt3);
                if (value.HasValue == false)
                {
                    return null;
                }

                sum += value.Value;                
            }

            return sum;
        }

        /// <summary>
        /// Same rule as GetValue, summing each cube's GetValue3Linear instead.
        /// </summary>
        public override double? GetValue3Linear(Point3D _pt3)
        {
            double sum = 0;
            double? value = null;
            foreach (var vc in VolumeCubes)
            {
                value = vc.GetValue3Linear(_pt3);
                if (value.HasValue == false)
                {
                    return null;
                }

                sum += value.Value;
            }

            return sum;
        }

        public override bool IsInVolume(Point3D _p3D)
        {
            // Only the first cube decides; with no cubes the point is outside.
            return VolumeCubes.Any() ? VolumeCubes[0].IsInVolume(_p3D) : false;
        }
        
        /// <summary>
        /// A cache hit returns the stored array itself, so every caller for that view and size
        /// shares one instance.
        /// </summary>
        public override double[] GetData(CoordinateSystem _3D_to_pixel, int _width, int _height)
        {
            int data_size = _width * _height;

            // try get cache first
            double[] data;
            if (mSumDataCache.TryGetValue((_3D_to_pixel, _width, _height), out data))
            {
                return data;
            }

            // With no cubes the loop is skipped and an all-zero slice is cached and returned.
            double[] sum_data = new double[data_size];
            
            foreach (var cube in VolumeCubes)
            {
                data = cube.GetData(_3D_to_pixel, _width, _height);
                if (data != null)
                {
                    // Cubes are added one after another; within a cube each index is written by
                    // one iteration. Example for a 2 by 2 view: [1,2,3,4] plus [10,10,10,10] gives
                    // [11,12,13,14].
                    Parallel.For(0, data_size, i => sum_data[i] += data[i]);
                }
                else
                {
                    // A cube without data ends the call before anything is cached, so a later call
                    // tries again.
                    return null;
                }
            }
            // Stored only after every cube has been added in.
            mSumDataCache[(_3D_to_pixel, _width, _height)] = sum_data;

            return sum_data;
        }

        public override async Task<double[]> GetDataAsync(CoordinateSystem _3D_to_pixel, int _width, int _height, bool _try_again)
        {
            int data_size = _width * _height;

            // try get cache first
            double[] data;
            if (mSumDataCache.TryGetValue((_3D_to_pixel, _width, _height), out data))
            {
                return data;
            }

            double[] sum_data = new double[data_size];

            foreach (var cube in this.VolumeCubes)
            {
                // Cubes are awaited one at a time, so only one cube's data is added into sum_data
                // at a time.
                data = await cube.GetDataAsync(_3D_to_pixel, _width, _height, _try_again);
                if (data != null)
                {
                    Parallel.For(0, data_size, i => sum_data[i] += data[i]);
                }
                else
                {
                    return null;
                }
            }

            // When two awaits for the same view finish together, the later sum replaces the earlier.
            mSumDataCache[(_3D_to_pixel, _width, _height)] = sum_data;

            return sum_data;
        }


        public override IEnumerable<CoordinateSystem> OriginalPositions()
        {
            // No positions when there are no cubes; otherwise those of the first cube.
            if (VolumeCubes.Count == 0)
            {
                yield break;
            }
            foreach (var p in VolumeCubes[0].OriginalPositions())
            {
                yield return p;
            }
        }

        public override bool GetRawDataPositionAndSize(CoordinateSystem _3D_to_pixel, out int _width, out int _height, out CoordinateSystem _original_frame_position)
        {
            // The out values are set first so they are defined on the empty path too.
            _width = 0;
            _height = 0;
            _original_frame_position = null;

            if (VolumeCubes.Count == 0)
            {
                return false;
            }
            return VolumeCubes[0].GetRawDataPositionAndSize(_3D_to_pixel, out _width, out _height, out _original_frame_position);            
        }


        /// <summary>
        /// Null with no cubes; otherwise the first cube's answer.
        /// </summary>
        public override async Task<RawDataAttributes<T>> GetRawDataPositionAndSizeAsync<T>(CoordinateSystem _3D_to_pixel, bool _try_again)
        {
            if (VolumeCubes.Count == 0)
            {
                return null;
            }
            return await VolumeCubes[0].GetRawDataPositionAndSizeAsync<T>(_3D_to_pixel, _try_again);
        }


        public override double? GetDistanceToClosestFrame(CoordinateSystem _3D_to_pixel)
        {
            if(VolumeCubes.Count == 0)
            {
                return null;
            }
            // Distance from the first cube only; null with no cubes.
            return VolumeCubes[0].GetDistanceToClosestFrame(_3D_to_pixel);
        }

        /// <summary>
        /// Filled only by the constructor in this class.
        /// </summary>
        private Collection<IVolumeCube> VolumeCubes { get; set; } = new Collection<IVolumeCube>();

    }
}
