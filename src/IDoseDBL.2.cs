using DM;
using MathNet.Spatial.Euclidean;
using System.Windows.Media;
using System;
using BLCommon;

namespace BL {
    /// <summary>
    /// Dose access: rendering, point sampling and per-dose caches.
    /// </summary>
    public interface IDoseDBL {
        event EventHandler<DoseLoadedEventArgs> DoseLoaded;
        void CancelInitialization(IDose _dose);
        /// <summary>
        /// The coordinate system maps patient 3D space to pixels of a width by height image.
        /// </summary>
        ImageSource GetDoseImage(CoordinateSystem _3D_to_pixel, double _width, double _height, IDose _dose);

        /// <summary>
        /// Null when no dose value exists at that position.
        /// </summary>
        double? GetDoseValue(Point3D _position3D, IDose _dose);

        IVolumeCube GetVolumeCube(IDose _dose);
        void ClearCache(IPlan _plan);
        /// <summary>
        /// True when both doses share the same sampling geometry, so their grids can be compared
        /// directly.
        /// </summary>
        bool EqualGeometry(IDose _dose0, IDose _dose1);
        bool IsDoseInitialized(IDose _dose);
    }
}
