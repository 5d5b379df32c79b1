// Stand-in for the DICOM library's IPixelData (fo-dicom 4.x shape): one decoded frame of stored pixel values.
using Dicom.Imaging.LUT;

namespace Dicom.Imaging.Render
{
    /// <summary>One frame of stored pixel values, row after row.</summary>
    public interface IPixelData
    {
        /// <summary>Columns.</summary>
        int Width { get; }

        /// <summary>Rows.</summary>
        int Height { get; }

        /// <summary>The stored value (not rescaled) at column _x, row _y.</summary>
        double GetPixel(int _x, int _y);

        /// <summary>The frame resampled by a factor (the same data at 1.0).</summary>
        IPixelData Rescale(double _scale);

        /// <summary>Writes each pixel, through the table when one is given, row after row into _output.</summary>
        void Render(ILUT _lut, int[] _output);
    }
}
