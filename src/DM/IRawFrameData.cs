using System.Windows.Media.Imaging;

namespace DM
{
    /// <summary>
    /// The stored values of one frame, with their rescale.
    /// </summary>
    public interface IRawFrameData
    {
        int Width { get; }

        int Height { get; }

        double RescaleSlope { get; set; }

        double RescaleIntercept { get; set; }

        /// <summary>
        /// Copies the stored values, resized to width × height, row-major.
        /// </summary>
        bool GetRawData(int _width, int _height, int[] _data);

        /// <summary>
        /// The stored value at column x, row y.
        /// </summary>
        double GetPixel(int _x, int _y);

        /// <summary>
        /// Renders the frame in grey with the window given (WPF).
        /// </summary>
        bool GetBitmapData(double _window_center, double _window_width, out BitmapSource _bitmap, out ErrorCode _error);
    }
}
