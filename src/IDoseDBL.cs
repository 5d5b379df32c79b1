using DM;
using MathNet.Spatial.Euclidean;
using System;
using System.Windows.Media;
using Usuals;
using BLCommon;

namespace BL
{
  /// <summary>
  /// Dose access: rendering, point sampling and per-dose caches.
  /// </summary>
  public interface IDoseDBL
  {
    event EventHandler<DoseLoadedEventArgs> DoseLoaded;

    /// <summary>
    /// The coordinate system maps patient 3D space to pixels of a width by height image.
    /// </summary>
    ImageSource GetDoseImage(CoordinateSystem _3D_to_pixel, double _width, double _height, IDose _dose);

    /// <summary>
    /// Null when no dose value exists at that position.
    /// </summary>
    double? GetDoseValue(Point3D _position3D, IDose _dose);

    /// <summary>
    /// Get <see cref="IVolumeCube"/> for <see cref="_dose"/>.
    /// If <see cref="IVolumeCube"/> for <see cref="_dose"/> done not exist yet, it will create it.
    /// </summary>
    /// <param name="_dose"></param>
    /// <returns></returns>
    IVolumeCube GetVolumeCube(IDose _dose);

    /// <summary>
    /// Drops the cached cubes and the initialized flags for every dose of the plan.
    /// </summary>
    void ClearCache(IPlan _plan);

    /// <summary>
    /// True only if spacing, orientation, size, position, frame offsets and frame of reference all
    /// match exactly.
    /// </summary>
    bool EqualGeometry(IDose _dose0, IDose _dose1);

    /// <summary>
    /// Return true, if dose <see cref="_dose"/> is initialized (read for use); false otherwise.
    /// </summary>
    /// <param name="_dose"></param>
    /// <returns></returns>
    bool IsDoseInitialized(IDose _dose);
    
    void CancelInitialization(IDose _dose);
  }
}
