/*
 * Declares image-series services: rendering a windowed image for a view, listing image planes,
 * converting between planes, frame indices and positions, reading slice locations, clearing caches
 * and deciding whether a series can be opened.
 */
using DM;
using System.Threading.Tasks;
using MathNet.Spatial.Euclidean;
using System.Collections.Generic;
using System;

namespace BL {
    public interface ISeriesDBL {
        event EventHandler<ImageLoadedEventArgs> ImageLoaded;

        /// <summary>
        /// Window width and center set the gray-level window, and the result carries an ErrorCode
        /// next to the image.
        /// </summary>
        ImageSourceInfo GetImage(CoordinateSystem _3D_to_pixel, double _width, double _height, double _window_width, double _window_center, ISeries _series);

        /// <summary>
        /// Takes the same inputs as GetImage plus a retry flag and returns a task.
        /// </summary>
        Task<ImageSourceInfo> GetImageAsync(CoordinateSystem _3D_to_pixel, double _width, double _height, double _window_width, double _window_center, ISeries _series, bool _try_again);

        CoordinateSystem GetInitialPosition(ISeries _series);

        IEnumerable<Plane> GetImagePlanes(ISeries _series);

        CoordinateSystem GetCoordinateSystemFromPlane(ISeries _series, Plane _plane);

        void ClearCache(ISeries _series);

        /// <summary>
        /// Maps a view position to a frame index, and GetFramePosition maps an index back to a
        /// position.
        /// </summary>
        int GetFrameIndex(ISeries _series, CoordinateSystem _position);
        int GetMaxIndex(ISeries _series);
        int GetMinIndex(ISeries _series);
        CoordinateSystem GetFramePosition(ISeries _series, int _frame);

        /// <summary>
        /// The nullable result allows a frame that has no slice location.
        /// </summary>
        double? GetSliceLocation(ISeries _series, int _frame);

        CanOpenSeriesState_BL EvaluateCanOpenSeriesState(ISeries _series);
    }
}
