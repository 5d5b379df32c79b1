/*
 * Declares disposable per-ROI geometry calculations: volume, random sample points and corner
 * points, with a geometry-changed event and a flag for reconstruction availability.
 */
using DM;
using System;
using System.Collections.Generic;
using MathNet.Spatial.Euclidean;
using Usuals.EventTools;

namespace BL {
    public interface IRoiCalculationServices : IDisposable {
        event EventHandler<AddedEventArgs<IROI>> RoiGeometryChanged;

        bool ReconstructionAvailable { get; }

        double? CalculateVolume();

        IList<Point3D> GetRandomROIPoints(uint _points_count);
        /// <summary>
        /// Reports success as a bool and returns the corners through the out list.
        /// </summary>
        bool GetCorners(out IList<Point3D> _Corners);
    }
}
