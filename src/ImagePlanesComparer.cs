/*
 * Orders coordinate systems by the side on which the second origin lies of the plane through the
 * first origin, normal to the first Z axis. Other items, null included, sort after coordinate
 * systems and compare equal to each other.
 */
using System;
using System.Collections.Generic;
using MathNet.Spatial.Euclidean;

namespace BL
{
    public class ImagePlanesComparer : IComparer<Object>
    {
        #region Constructor
        public ImagePlanesComparer()
        {
        }
        #endregion

        public int Compare(Object x, Object y)
        {
            if (x is CoordinateSystem && y is CoordinateSystem)
                return CompareImages(x as CoordinateSystem, y as CoordinateSystem);
            else if (x is CoordinateSystem)
                return -1;
            else if (y is CoordinateSystem)
                return 1;
            else
                return 0;
        }

        #region Other implementation

        /// <summary>
        /// Distance tolerance, in coordinate units, under which two planes count as the same
        /// position.
        /// </summary>
        private double Zero {
            get {
                return 0.001;
            }
        }

        /// <summary>
        /// Returns 0 when the Z axes are not parallel. Example: x at the origin with Z (0,0,1) and
        /// y's origin at (0,0,5) give a distance of 5 and a result of 1, so y sorts before x.
        /// </summary>
        private int CompareImages(CoordinateSystem _x, CoordinateSystem _y)
        {
            if (_x.ZAxis.IsParallelTo(_y.ZAxis, 0.000000000000001) == false)
                return 0;

            Plane plane = new Plane(_x.Origin, _x.ZAxis.Normalize());
            double val = plane.SignedDistanceTo(_y.Origin);

            if (Math.Abs(val) < Zero)
                return 0;
            if (val < 0.0)
                return -1;
            return 1;
        }



        #endregion // Other implementation

    }
}
