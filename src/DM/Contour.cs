using System.Collections.Generic;
using System.Linq;
using MathNet.Spatial.Euclidean;

namespace DM
{
    /// <summary>
    /// A contour of a ROI, its points in patient mm, classified by what its points span.
    /// </summary>
    public class Contour : IContour
    {
        /// <summary>
        /// Distance in mm below which points count as coinciding, on a line or on a plane.
        /// </summary>
        public const double Tolerance = 1e-3;

        public Contour(ContourGeometricType _geometric_type, IEnumerable<Point3D> _points)
        {
            GeometricType = _geometric_type;
            mPoints = _points.ToArray();
            Classify();
        }

        public IEnumerable<Point3D> Points
        {
            get
            {
                return mPoints;
            }
        }

        public ContourGeometricType GeometricType { get; }

        /// <summary>
        /// Point when all points coincide, Line when they are collinear, Arc when they span a plane, otherwise Unknown.
        /// </summary>
        public ContourPointsGeometry GetContourPointGeometery()
        {
            return mGeometry;
        }

        /// <summary>
        /// The contour's plane when its points span one, otherwise null.
        /// </summary>
        public Plane? GetPlane()
        {
            return mPlane;
        }

        /// <summary>
        /// The contour's line when its points are collinear, otherwise null.
        /// </summary>
        public Line3D? GetLine()
        {
            return mLine;
        }

        /// <summary>
        /// The contour's point when all points coincide, otherwise null.
        /// </summary>
        public Point3D? GetPoint()
        {
            return mPoint;
        }

        private void Classify()
        {
            mGeometry = ContourPointsGeometry.Unknown;
            if (mPoints.Length == 0)
            {
                return;
            }

            Point3D first = mPoints[0];
            // The point farthest from the first one fixes the line.
            Point3D second = mPoints.OrderByDescending(point => first.DistanceTo(point)).First();
            if (first.DistanceTo(second) <= Tolerance)
            {
                mGeometry = ContourPointsGeometry.Point;
                mPoint = first;
                return;
            }

            Line3D line = new Line3D(first, second);
            UnitVector3D direction = line.Direction;
            // The point farthest from the line fixes the plane.
            Point3D third = mPoints.OrderByDescending(point => DistanceToLine(point, first, direction)).First();
            if (DistanceToLine(third, first, direction) <= Tolerance)
            {
                mGeometry = ContourPointsGeometry.Line;
                mLine = line;
                return;
            }

            UnitVector3D normal = (second - first).CrossProduct(third - first).Normalize();
            Plane plane = new Plane(first, normal);
            if (mPoints.All(point => plane.AbsoluteDistanceTo(point) <= Tolerance))
            {
                mGeometry = ContourPointsGeometry.Arc;
                mPlane = plane;
            }
        }

        private static double DistanceToLine(Point3D _point, Point3D _origin, UnitVector3D _direction)
        {
            Vector3D offset = _point - _origin;
            return (offset - offset.DotProduct(_direction) * _direction.ToVector3D()).Length;
        }

        private readonly Point3D[] mPoints;
        private ContourPointsGeometry mGeometry;
        private Plane? mPlane;
        private Line3D? mLine;
        private Point3D? mPoint;
    }
}
