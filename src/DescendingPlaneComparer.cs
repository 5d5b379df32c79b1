/*
 * Orders MathNet planes by their D value from largest to smallest by negating the ascending
 * comparison.
 */
using System.Collections.Generic;

namespace BL
{
  internal class DescendingPlaneComparer:IComparer<MathNet.Spatial.Euclidean.Plane>
  {
    public int Compare(MathNet.Spatial.Euclidean.Plane x, MathNet.Spatial.Euclidean.Plane y)
    {
      int sign = -1;
      return sign*x.D.CompareTo(y.D);
    }
  }
}
