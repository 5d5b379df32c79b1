using System;

namespace BaseMath
{
    /// <summary>
    /// Resamples row-major grey-scale data to another size by bilinear interpolation.
    /// </summary>
    public class BilinearInterpolation
    {
        /// <summary>
        /// Resamples <paramref name="_data"/> (<paramref name="_width"/> x <paramref name="_height"/>, row-major) to
        /// <paramref name="_new_width"/> x <paramref name="_new_height"/>. Pixel centres are aligned: the centre of new
        /// pixel x lies at (x + 0.5) * _width / _new_width - 0.5 in old pixels; positions past the outer centres take
        /// the edge values. Returns null for null data or a data length that does not match the size.
        /// </summary>
        public double[] RescaleGrayscale(double[] _data, int _width, int _height, int _new_width, int _new_height)
        {
            if (_data == null || _width <= 0 || _height <= 0 || _data.Length < _width * _height)
            {
                return null;
            }
            if (_new_width <= 0 || _new_height <= 0)
            {
                return new double[0];
            }
            double[] result = new double[_new_width * _new_height];
            double scale_x = (double)_width / _new_width;
            double scale_y = (double)_height / _new_height;
            for (int y = 0; y < _new_height; y++)
            {
                double source_y = Math.Min(Math.Max((y + 0.5) * scale_y - 0.5, 0.0), _height - 1);
                int y0 = (int)source_y;
                int y1 = Math.Min(y0 + 1, _height - 1);
                double fy = source_y - y0;
                for (int x = 0; x < _new_width; x++)
                {
                    double source_x = Math.Min(Math.Max((x + 0.5) * scale_x - 0.5, 0.0), _width - 1);
                    int x0 = (int)source_x;
                    int x1 = Math.Min(x0 + 1, _width - 1);
                    double fx = source_x - x0;
                    double top = _data[y0 * _width + x0] * (1.0 - fx) + _data[y0 * _width + x1] * fx;
                    double bottom = _data[y1 * _width + x0] * (1.0 - fx) + _data[y1 * _width + x1] * fx;
                    result[y * _new_width + x] = top * (1.0 - fy) + bottom * fy;
                }
            }
            return result;
        }
    }
}
