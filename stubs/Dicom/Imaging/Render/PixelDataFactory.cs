// Stand-in for the DICOM library's PixelDataFactory (fo-dicom 4.x shape): decodes one native frame.
namespace Dicom.Imaging.Render
{
    /// <summary>Creates the pixel data of one frame.</summary>
    public static class PixelDataFactory
    {
        /// <summary>The frame's pixels (8, 16 or 32 bits, signed or not; or 8-bit RGB), or null when the data do not hold that frame.</summary>
        public static IPixelData Create(DicomPixelData _pixel_data, int _frame)
        {
            byte[] data = _pixel_data.GetFrame(_frame)?.Data;
            BitDepth depth = _pixel_data.BitDepth;
            if (data == null)
                return null;
            if (_pixel_data.SamplesPerPixel == 3 && depth.BitsAllocated == 8)
                return ColorPixelData24.Decode(_pixel_data.Width, _pixel_data.Height, data, _pixel_data.PlanarConfiguration == 1);
            if (_pixel_data.SamplesPerPixel != 1 || (depth.BitsAllocated != 8 && depth.BitsAllocated != 16 && depth.BitsAllocated != 32))
                return null;
            return GrayscalePixelData.Decode(_pixel_data.Width, _pixel_data.Height, data, depth);
        }
    }
}
