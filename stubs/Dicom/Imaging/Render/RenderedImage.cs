// Stand-in for the DICOM library's rendered image (fo-dicom 4.x IImage, named otherwise here): packed pixels turned into a platform image.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dicom.Imaging.Render
{
    /// <summary>A rendered frame: packed 32-bit colours, row after row.</summary>
    public class RenderedImage
    {
        /// <summary>Wraps rendered pixels.</summary>
        public RenderedImage(int _width, int _height, int[] _pixels)
        {
            Width = _width;
            Height = _height;
            Pixels = _pixels;
        }

        /// <summary>Columns.</summary>
        public int Width { get; }

        /// <summary>Rows.</summary>
        public int Height { get; }

        /// <summary>Packed colours (B in the low byte), row after row.</summary>
        public int[] Pixels { get; }

        /// <summary>The image as T: a frozen WPF BitmapSource (Bgr32) for BitmapSource, else default.</summary>
        public T As<T>()
        {
            if (typeof(T).IsAssignableFrom(typeof(BitmapSource)))
                return (T)(object)ToBitmapSource();
            return default(T);
        }

        private BitmapSource ToBitmapSource()
        {
            BitmapSource bitmap = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgr32, null, Pixels, Width * 4);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
