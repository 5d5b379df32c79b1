using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Spatial.Euclidean;

namespace ReconstructionService
{
    /// <summary>
    /// Builds an ROI from its axial contours: the contours of one slice make an area (even-odd rule, so a contour
    /// nested in another is a hole), and each slice's area fills a slab reaching half way to the neighbouring slices.
    /// </summary>
    public class ReconstructionService : IReconstructionService
    {
        /// <summary>
        /// Contours whose z differs by at most this (mm) lie on the same slice.
        /// </summary>
        private const double SliceTolerance = 0.01;

        /// <summary>
        /// Sampling gives up after this many tries per requested point.
        /// </summary>
        private const int AttemptsPerPoint = 1000;

        private volatile Model mModel;

        /// <summary>
        /// Builds the model; polylines with fewer than 3 points are ignored. <paramref name="_slice_thickness"/> (mm),
        /// when above 0, is the thickness where a slice has no neighbour: a single slice is that thick and the end
        /// slices reach half of it outwards. Otherwise (e.g. -1) the end slices reach outwards half the spacing to
        /// their neighbour, and a single slice gets no thickness, so nothing is built.
        /// </summary>
        public void Initialize(IEnumerable<IEnumerable<Point3D>> _polylines, double _slice_thickness)
        {
            mModel = Model.Build(_polylines, _slice_thickness);
        }

        /// <summary>
        /// The volume in mm³: the sum over the slices of area times slab thickness; -1 when nothing was built.
        /// </summary>
        public double CalculateVolume()
        {
            Model model = mModel;
            return model == null ? -1 : model.Volume;
        }

        /// <summary>
        /// Gives <paramref name="_count"/> points distributed uniformly inside the ROI, by rejection sampling in the
        /// bounding box; null and false when nothing was built or too few points were hit.
        /// </summary>
        public bool GetRandomROIPoints(uint _count, out IList<Point3D> _points)
        {
            _points = null;
            Model model = mModel;
            if (model == null || model.Volume <= 0)
            {
                return false;
            }
            List<Point3D> points = new List<Point3D>((int)_count);
            long attempts_left = (long)_count * AttemptsPerPoint;
            Random random = Random.Shared;
            while (points.Count < _count)
            {
                if (attempts_left-- <= 0)
                {
                    return false;
                }
                double x = model.MinX + random.NextDouble() * (model.MaxX - model.MinX);
                double y = model.MinY + random.NextDouble() * (model.MaxY - model.MinY);
                double z = model.Bounds[0] + random.NextDouble() * (model.Bounds[model.Bounds.Length - 1] - model.Bounds[0]);
                if (model.Contains(x, y, z))
                {
                    points.Add(new Point3D(x, y, z));
                }
            }
            _points = points;
            return true;
        }

        /// <summary>
        /// Gives the 8 corners of the bounding box of the model (slabs included); null and false when nothing was built.
        /// </summary>
        public bool GetCorners(out IList<Point3D> _corners)
        {
            _corners = null;
            Model model = mModel;
            if (model == null)
            {
                return false;
            }
            double min_z = model.Bounds[0];
            double max_z = model.Bounds[model.Bounds.Length - 1];
            List<Point3D> corners = new List<Point3D>(8);
            foreach (double z in new[] { min_z, max_z })
            {
                foreach (double y in new[] { model.MinY, model.MaxY })
                {
                    foreach (double x in new[] { model.MinX, model.MaxX })
                    {
                        corners.Add(new Point3D(x, y, z));
                    }
                }
            }
            _corners = corners;
            return true;
        }

        /// <summary>
        /// Drops the model; afterwards the service answers as if nothing was built.
        /// </summary>
        public void Dispose()
        {
            mModel = null;
        }

        /// <summary>
        /// The built ROI; never changed after it is built.
        /// </summary>
        private class Model
        {
            /// <summary>
            /// Slice i fills Bounds[i] &lt;= z &lt; Bounds[i + 1].
            /// </summary>
            public double[] Bounds;
            /// <summary>
            /// Per slice, sorted by z: the contours' x and y coordinates.
            /// </summary>
            public double[][][] SliceXs;
            public double[][][] SliceYs;
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;
            public double Volume;

            public static Model Build(IEnumerable<IEnumerable<Point3D>> _polylines, double _slice_thickness)
            {
                if (_polylines == null)
                {
                    return null;
                }
                List<Point3D[]> contours = new List<Point3D[]>();
                foreach (IEnumerable<Point3D> polyline in _polylines)
                {
                    Point3D[] points = polyline?.ToArray();
                    if (points != null && points.Length >= 3)
                    {
                        contours.Add(points);
                    }
                }
                if (contours.Count == 0)
                {
                    return null;
                }

                // Group the contours into slices by their mean z.
                var by_z = contours.Select(points => new { Points = points, Z = points.Average(point => point.Z) })
                                   .OrderBy(contour => contour.Z)
                                   .ToList();
                List<List<Point3D[]>> slices = new List<List<Point3D[]>>();
                List<double> slice_z = new List<double>();
                double group_start = double.NaN;
                foreach (var contour in by_z)
                {
                    if (slices.Count == 0 || contour.Z - group_start > SliceTolerance)
                    {
                        slices.Add(new List<Point3D[]>());
                        slice_z.Add(0);
                        group_start = contour.Z;
                    }
                    slices[slices.Count - 1].Add(contour.Points);
                    slice_z[slices.Count - 1] += contour.Z;
                }
                int count = slices.Count;
                for (int i = 0; i < count; i++)
                {
                    slice_z[i] /= slices[i].Count;
                }

                double lower_half, upper_half;
                if (_slice_thickness > 0)
                {
                    lower_half = upper_half = _slice_thickness / 2;
                }
                else if (count > 1)
                {
                    lower_half = (slice_z[1] - slice_z[0]) / 2;
                    upper_half = (slice_z[count - 1] - slice_z[count - 2]) / 2;
                }
                else
                {
                    return null;
                }

                Model model = new Model
                {
                    Bounds = new double[count + 1],
                    SliceXs = new double[count][][],
                    SliceYs = new double[count][][],
                    MinX = double.PositiveInfinity,
                    MaxX = double.NegativeInfinity,
                    MinY = double.PositiveInfinity,
                    MaxY = double.NegativeInfinity
                };
                model.Bounds[0] = slice_z[0] - lower_half;
                for (int i = 1; i < count; i++)
                {
                    model.Bounds[i] = (slice_z[i - 1] + slice_z[i]) / 2;
                }
                model.Bounds[count] = slice_z[count - 1] + upper_half;

                for (int i = 0; i < count; i++)
                {
                    List<Point3D[]> slice = slices[i];
                    double[][] xs = new double[slice.Count][];
                    double[][] ys = new double[slice.Count][];
                    for (int k = 0; k < slice.Count; k++)
                    {
                        xs[k] = slice[k].Select(point => point.X).ToArray();
                        ys[k] = slice[k].Select(point => point.Y).ToArray();
                        model.MinX = Math.Min(model.MinX, xs[k].Min());
                        model.MaxX = Math.Max(model.MaxX, xs[k].Max());
                        model.MinY = Math.Min(model.MinY, ys[k].Min());
                        model.MaxY = Math.Max(model.MaxY, ys[k].Max());
                    }
                    model.SliceXs[i] = xs;
                    model.SliceYs[i] = ys;
                    model.Volume += SliceArea(xs, ys) * (model.Bounds[i + 1] - model.Bounds[i]);
                }
                return model;
            }

            /// <summary>
            /// True when (x, y, z) lies in a slab inside an odd number of its slice's contours.
            /// </summary>
            public bool Contains(double _x, double _y, double _z)
            {
                if (_z < Bounds[0] || _z >= Bounds[Bounds.Length - 1])
                {
                    return false;
                }
                int index = Array.BinarySearch(Bounds, _z);
                // An exact hit on a bound belongs to the slab above it; otherwise the complement is the next bound.
                int slice = index >= 0 ? index : ~index - 1;
                double[][] xs = SliceXs[slice];
                double[][] ys = SliceYs[slice];
                bool inside = false;
                for (int k = 0; k < xs.Length; k++)
                {
                    if (InPolygon(xs[k], ys[k], _x, _y))
                    {
                        inside = !inside;
                    }
                }
                return inside;
            }

            /// <summary>
            /// Area of one slice's contours under the even-odd rule: a contour inside an odd number of the others is a hole.
            /// </summary>
            private static double SliceArea(double[][] _xs, double[][] _ys)
            {
                double area = 0;
                for (int k = 0; k < _xs.Length; k++)
                {
                    int depth = 0;
                    for (int m = 0; m < _xs.Length; m++)
                    {
                        if (m != k && InPolygon(_xs[m], _ys[m], _xs[k][0], _ys[k][0]))
                        {
                            depth++;
                        }
                    }
                    double contour_area = Math.Abs(PolygonArea(_xs[k], _ys[k]));
                    area += depth % 2 == 0 ? contour_area : -contour_area;
                }
                return area;
            }

            /// <summary>
            /// Signed area by the shoelace formula.
            /// </summary>
            private static double PolygonArea(double[] _xs, double[] _ys)
            {
                double twice_area = 0;
                for (int i = 0, j = _xs.Length - 1; i < _xs.Length; j = i++)
                {
                    twice_area += _xs[j] * _ys[i] - _xs[i] * _ys[j];
                }
                return twice_area / 2;
            }

            /// <summary>
            /// Even-odd point-in-polygon test by a ray towards +x.
            /// </summary>
            private static bool InPolygon(double[] _xs, double[] _ys, double _x, double _y)
            {
                bool inside = false;
                for (int i = 0, j = _xs.Length - 1; i < _xs.Length; j = i++)
                {
                    if ((_ys[i] > _y) != (_ys[j] > _y) &&
                        _x < (_xs[j] - _xs[i]) * (_y - _ys[i]) / (_ys[j] - _ys[i]) + _xs[i])
                    {
                        inside = !inside;
                    }
                }
                return inside;
            }
        }
    }
}
