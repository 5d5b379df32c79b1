// Part of the stand-in for the DICOM library: an 8-bit three-sample (RGB) frame, like fo-dicom's ColorPixelData24.
using System;
using Dicom.Imaging.LUT;

namespace Dicom.Imaging.Render
{
    /// <summary>A frame of RGB pixels packed as R&lt;&lt;16 | G&lt;&lt;8 | B.</summary>
    internal sealed class ColorPixelData24 : IPixelData
    {
        private readonly int[] mValues;

        internal ColorPixelData24(int _width, int _height, int[] _values)
        {
            Width = _width;
            Height = _height;
            mValues = _values;
        }

        public int Width { get; }

        public int Height { get; }

        /// <summary>Packs a native frame; planar configuration 1 stores all R, then all G, then all B.</summary>
        internal static ColorPixelData24 Decode(int _width, int _height, byte[] _data, bool _planar)
        {
            int n = _width * _height;
            var values = new int[n];
            for (int i = 0; i < n; i++)
                values[i] = _planar ? (_data[i] << 16) | (_data[n + i] << 8) | _data[2 * n + i]
                    : (_data[3 * i] << 16) | (_data[3 * i + 1] << 8) | _data[3 * i + 2];
            return new ColorPixelData24(_width, _height, values);
        }

        public double GetPixel(int _x, int _y)
        {
            return mValues[_y * Width + _x];
        }

        /// <summary>Nearest-neighbour resampling to round(Width * _scale) x round(Height * _scale).</summary>
        public IPixelData Rescale(double _scale)
        {
            if (_scale == 1.0)
                return this;
            int w = Math.Max(1, (int)Math.Round(Width * _scale)), h = Math.Max(1, (int)Math.Round(Height * _scale));
            var values = new int[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    values[y * w + x] = mValues[Math.Min(Height - 1, y * Height / h) * Width + Math.Min(Width - 1, x * Width / w)];
            return new ColorPixelData24(w, h, values);
        }

        /// <summary>Packed opaque colours; a table, when given, maps each channel.</summary>
        public void Render(ILUT _lut, int[] _output)
        {
            for (int i = 0; i < mValues.Length && i < _output.Length; i++)
            {
                int v = mValues[i];
                _output[i] = _lut == null ? unchecked((int)0xFF000000) | v
                    : unchecked((int)0xFF000000) | (_lut[(v >> 16) & 0xFF] << 16) | (_lut[(v >> 8) & 0xFF] << 8) | _lut[v & 0xFF];
            }
        }
    }
}
