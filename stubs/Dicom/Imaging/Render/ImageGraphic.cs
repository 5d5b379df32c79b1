// Stand-in for the DICOM library's ImageGraphic (fo-dicom 4.x shape): renders a frame through a table into an image.
using Dicom.Imaging.LUT;

namespace Dicom.Imaging.Render
{
    /// <summary>A frame to render.</summary>
    public class ImageGraphic
    {
        private readonly IPixelData mPixelData;

        /// <summary>Renders these pixels.</summary>
        public ImageGraphic(IPixelData _pixel_data)
        {
            mPixelData = _pixel_data;
        }

        /// <summary>The pixels through the table, as packed colours.</summary>
        public RenderedImage RenderImage(ILUT _lut)
        {
            var pixels = new int[mPixelData.Width * mPixelData.Height];
            mPixelData.Render(_lut, pixels);
            return new RenderedImage(mPixelData.Width, mPixelData.Height, pixels);
        }
    }
}
