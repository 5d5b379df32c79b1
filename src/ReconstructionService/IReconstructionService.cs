using System;
using System.Collections.Generic;
using MathNet.Spatial.Euclidean;

namespace ReconstructionService
{
    /// <summary>
    /// A 3D model of an ROI built from its planar contours, answering volume, sampling and extent queries.
    /// </summary>
    public interface IReconstructionService : IDisposable
    {
        /// <summary>
        /// Builds the model from the contours, one polyline per contour, in patient mm.
        /// </summary>
        void Initialize(IEnumerable<IEnumerable<Point3D>> _polylines, double _slice_thickness);

        /// <summary>
        /// The volume in mm³; negative when nothing valid was built.
        /// </summary>
        double CalculateVolume();

        /// <summary>
        /// Gives <paramref name="_count"/> points distributed uniformly inside the ROI; null and false on failure.
        /// </summary>
        bool GetRandomROIPoints(uint _count, out IList<Point3D> _points);

        /// <summary>
        /// Gives the 8 corners of the bounding box of the model; null and false when nothing was built.
        /// </summary>
        bool GetCorners(out IList<Point3D> _corners);
    }
}
