using MathNet.Spatial.Euclidean;

namespace Usuals
{
    /// <summary>
    /// A 2D frame of values with its size and position.
    /// </summary>
    public class RawDataAttributes<T>
    {
        /// <summary>
        /// Maps the frame (the unit square spanning it) to patient coordinates.
        /// </summary>
        public CoordinateSystem CoordinateSystem { get; set; }

        /// <summary>
        /// Number of columns.
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Number of rows.
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// The values, row-major: row i, column j at i * Width + j.
        /// </summary>
        public T[] Data { get; set; }
    }
}
