using System.Collections.Generic;
using MathNet.Spatial.Euclidean;

namespace DM
{
    /// <summary>
    /// A contour of a ROI, its points in patient mm.
    /// </summary>
    public interface IContour
    {
        IEnumerable<Point3D> Points { get; }

        ContourGeometricType GeometricType { get; }

        /// <summary>
        /// Point when all points coincide, Line when they are collinear, Arc when they span a plane.
        /// </summary>
        ContourPointsGeometry GetContourPointGeometery();

        Plane? GetPlane();

        Line3D? GetLine();

        Point3D? GetPoint();
    }
}
