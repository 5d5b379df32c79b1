// Part of the stand-in for the DICOM library: a grey-scale frame (fo-dicom's GrayscalePixelData classes in one).
using System;
using Dicom.Imaging.LUT;

namespace Dicom.Imaging.Render
{
    /// <summary>A frame of grey-scale stored values.</summary>
    internal sealed class GrayscalePixelData : IPixelData
    {
        private readonly double[] mValues;

        internal GrayscalePixelData(int _width, int _height, double[] _values)
        {
            Width = _width;
            Height = _height;
            mValues = _values;
        }

        public int Width { get; }

        public int Height { get; }

        /// <summary>Decodes a native frame: _bits allocated per value, masked to the stored bits below the high bit, sign-extended when signed.</summary>
        internal static GrayscalePixelData Decode(int _width, int _height, byte[] _data, BitDepth _depth)
        {
            int bytes = _depth.BitsAllocated / 8, stored = _depth.BitsStored, shift = _depth.HighBit + 1 - stored;
            var values = new double[_width * _height];
            for (int i = 0; i < values.Length; i++)
            {
                long raw = bytes == 1 ? _data[i] : bytes == 2 ? BitConverter.ToUInt16(_data, 2 * i) : BitConverter.ToUInt32(_data, 4 * i);
                raw = (raw >> shift) & ((1L << stored) - 1);
                if (_depth.IsSigned && (raw & (1L << (stored - 1))) != 0)
                    raw -= 1L << stored;
                values[i] = raw;
            }
            return new GrayscalePixelData(_width, _height, values);
        }

        public double GetPixel(int _x, int _y)
        {
            return mValues[_y * Width + _x];
        }

        /// <summary>Bilinear resampling to round(Width * _scale) x round(Height * _scale).</summary>
        public IPixelData Rescale(double _scale)
        {
            if (_scale == 1.0)
                return this;
            int w = Math.Max(1, (int)Math.Round(Width * _scale)), h = Math.Max(1, (int)Math.Round(Height * _scale));
            var values = new double[w * h];
            for (int y = 0; y < h; y++)
            {
                double fy = Math.Clamp((y + 0.5) * Height / h - 0.5, 0, Height - 1);
                int y0 = (int)fy, y1 = Math.Min(y0 + 1, Height - 1);
                for (int x = 0; x < w; x++)
                {
                    double fx = Math.Clamp((x + 0.5) * Width / w - 0.5, 0, Width - 1);
                    int x0 = (int)fx, x1 = Math.Min(x0 + 1, Width - 1);
                    double top = GetPixel(x0, y0) + (GetPixel(x1, y0) - GetPixel(x0, y0)) * (fx - x0);
                    double bottom = GetPixel(x0, y1) + (GetPixel(x1, y1) - GetPixel(x0, y1)) * (fx - x0);
                    values[y * w + x] = top + (bottom - top) * (fy - y0);
                }
            }
            return new GrayscalePixelData(w, h, values);
        }

        public void Render(ILUT _lut, int[] _output)
        {
            for (int i = 0; i < mValues.Length && i < _output.Length; i++)
                _output[i] = _lut == null ? (int)mValues[i] : _lut[(int)mValues[i]];
        }
    }
}
