using System;
using System.Collections.Generic;
using MathNet.Spatial.Euclidean;

namespace BaseMath
{
    /// <summary>
    /// Plane tests and plane look-ups. Distances and tolerances are absolute, in mm; planes whose normals
    /// point in opposite directions count as the same plane.
    /// </summary>
    public static class PlaneExtensionMethods
    {
        /// <summary>
        /// Two unit normals count as parallel when 1 - |n1·n2| is at most this.
        /// </summary>
        private const double ParallelTolerance = 1e-10;

        /// <summary>
        /// True when <paramref name="_other"/> is the same plane as <paramref name="_plane"/>: parallel, and
        /// no farther than <paramref name="_tolerance"/> mm from it.
        /// </summary>
        public static bool LiesOnPlane(this Plane _plane, Plane _other, double _tolerance)
        {
            if (!AreParallel(_plane.Normal, _other.Normal))
            {
                return false;
            }
            return DistanceOfParallel(_plane, _other) <= _tolerance;
        }

        /// <summary>
        /// True when both end points of <paramref name="_line"/> are within <paramref name="_tolerance"/> mm of the plane.
        /// </summary>
        public static bool LiesOnPlane(this Plane _plane, Line3D _line, double _tolerance)
        {
            return LiesOnPlane(_plane, _line.StartPoint, _tolerance) && LiesOnPlane(_plane, _line.EndPoint, _tolerance);
        }

        /// <summary>
        /// True when <paramref name="_point"/> is within <paramref name="_tolerance"/> mm of the plane.
        /// </summary>
        public static bool LiesOnPlane(this Plane _plane, Point3D _point, double _tolerance)
        {
            return Math.Abs(_plane.SignedDistanceTo(_point)) <= _tolerance;
        }

        /// <summary>
        /// Returns the element of <paramref name="_planes"/> parallel to <paramref name="_plane"/> and nearest to it,
        /// or null when there is none within <paramref name="_tolerance"/> mm.
        /// </summary>
        public static Plane? GetClosestPlane(this Plane _plane, IEnumerable<Plane> _planes, double _tolerance)
        {
            if (_planes == null)
            {
                return null;
            }
            Plane? closest = null;
            double closest_distance = double.PositiveInfinity;
            foreach (Plane candidate in _planes)
            {
                if (!AreParallel(_plane.Normal, candidate.Normal))
                {
                    continue;
                }
                double distance = DistanceOfParallel(_plane, candidate);
                if (distance <= _tolerance && distance < closest_distance)
                {
                    closest = candidate;
                    closest_distance = distance;
                }
            }
            return closest;
        }

        /// <summary>
        /// Returns the element of <paramref name="_planes"/> nearest to <paramref name="_point"/>, or null when there
        /// is none within <paramref name="_tolerance"/> mm.
        /// </summary>
        public static Plane? GetClosestPlane(this Point3D _point, IEnumerable<Plane> _planes, double _tolerance)
        {
            if (_planes == null)
            {
                return null;
            }
            Plane? closest = null;
            double closest_distance = double.PositiveInfinity;
            foreach (Plane candidate in _planes)
            {
                double distance = Math.Abs(candidate.SignedDistanceTo(_point));
                if (distance <= _tolerance && distance < closest_distance)
                {
                    closest = candidate;
                    closest_distance = distance;
                }
            }
            return closest;
        }

        private static bool AreParallel(UnitVector3D _n1, UnitVector3D _n2)
        {
            double dot = _n1.X * _n2.X + _n1.Y * _n2.Y + _n1.Z * _n2.Z;
            return 1.0 - Math.Abs(dot) <= ParallelTolerance;
        }

        /// <summary>
        /// Distance between two parallel planes: |D1 - D2| for equal normals, |D1 + D2| for opposite ones.
        /// </summary>
        private static double DistanceOfParallel(Plane _p1, Plane _p2)
        {
            double dot = _p1.Normal.X * _p2.Normal.X + _p1.Normal.Y * _p2.Normal.Y + _p1.Normal.Z * _p2.Normal.Z;
            return dot >= 0 ? Math.Abs(_p1.D - _p2.D) : Math.Abs(_p1.D + _p2.D);
        }
    }
}
