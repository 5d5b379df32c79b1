/*
 * Declares a 3D value volume built from positioned frames in a frame of reference. It samples
 * values at points, renders slices as windowed gray images or palette-colored images, pulls raw
 * data for a view and keeps a nullable value range. It also has a DataUpdated event next to a
 * NotifyDataUpdated method.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media;
using DM;
using MathNet.Spatial.Euclidean;
using Usuals;

namespace BL {

    /// <summary>
    /// Pairs a rendered image with an error code that gives the outcome of the render.
    /// </summary>
    public struct ImageSourceInfo {
        public ImageSource ImageSource;
        public DM.ErrorCode ErrorCode;
    }

    public interface IVolumeCube {
        event EventHandler DataUpdated;

        IFrameOfReference FOR { get; set; }

        /// <summary>
        /// Both bounds are nullable, so a cube may have no known range, and UpdateMinMaxRange
        /// returns a bool.
        /// </summary>
        double? MinValue { get; }
        double? MaxValue { get; }

        /// <summary>
        /// Windowed gray rendering returns ImageSourceInfo with an error code, while the palette
        /// overload returns a bare ImageSource.
        /// </summary>
        ImageSourceInfo GetImageSource(CoordinateSystem _3D_to_pixel, double _width, double _height, double WindowWidth, double WindowCenter);

        Task<ImageSourceInfo> GetImageSourceAsync(CoordinateSystem _3D_to_pixel, double _width,
            double _height, double WindowWidth, double WindowCenter, bool _try_again);

        ImageSource GetImageSource(CoordinateSystem _3D_to_pixel, double _width,
            double _height,
            IColorPallete _color_pallete);

        Task<ImageSource> GetImageSourceAsync(CoordinateSystem _3D_to_pixel, double _width,
            double _height,
            IColorPallete _color_pallete, bool _try_again);

        /// <summary>
        /// Each frame is added with its position and a raw frame id.
        /// </summary>
        void AddFrame(CoordinateSystem _position, IRawFrameID _frameID);
        

        double? GetValue(Point3D _pt3);

        /// <summary>
        /// Both samplers return null where no value is produced for the point.
        /// </summary>
        double? GetValue3Linear(Point3D _pt3);

        /// <summary>
        /// Samples the cube for a view of the given pixel width and height into a flat double
        /// array.
        /// </summary>
        double[] GetData(CoordinateSystem _3D_to_pixel, int _width, int _height);

        Task<double[]> GetDataAsync(CoordinateSystem _3D_to_pixel, int _width, int _height, bool _try_again);

        /// <summary>
        /// Reports success as a bool and gives the raw width, height and original frame position
        /// through out parameters. The generic task form returns them as one RawDataAttributes
        /// value.
        /// </summary>
        bool GetRawDataPositionAndSize(CoordinateSystem _3D_to_pixel, out int _width, out int _height, out CoordinateSystem 
                                                _original_frame_position);

        Task<RawDataAttributes<T>> GetRawDataPositionAndSizeAsync<T>(CoordinateSystem _3D_to_pixel, bool _try_again);

        IEnumerable<CoordinateSystem> OriginalPositions();

        double? GetDistanceToClosestFrame(CoordinateSystem _3D_to_pixel);

        void NotifyDataUpdated();

        bool UpdateMinMaxRange();

        bool IsInVolume(Point3D _p3D);
    }
}
