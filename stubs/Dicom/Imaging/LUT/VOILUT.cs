// Stand-in for the DICOM library's VOILUT (fo-dicom 4.x shape): the linear VOI window, mapping rescaled values to 0..255.
namespace Dicom.Imaging.LUT
{
    /// <summary>The linear VOI window (DICOM PS3.3 C.11.2.1.2.1) onto 0..255.</summary>
    public class VOILUT : ILUT
    {
        private readonly GrayscaleRenderOptions mOptions;
        private double mCenter;
        private double mWidth;

        private VOILUT(GrayscaleRenderOptions _options)
        {
            mOptions = _options;
            Recalculate();
        }

        /// <summary>The window of the options.</summary>
        public static VOILUT Create(GrayscaleRenderOptions _options)
        {
            return new VOILUT(_options);
        }

        /// <summary>0 below the window, 255 above, linear within.</summary>
        public int this[int _value]
        {
            get
            {
                double low = mCenter - 0.5 - (mWidth - 1) / 2, high = mCenter - 0.5 + (mWidth - 1) / 2;
                if (_value <= low)
                    return 0;
                if (_value > high)
                    return 255;
                return (int)(((_value - (mCenter - 0.5)) / (mWidth - 1) + 0.5) * 255);
            }
        }

        /// <summary>0.</summary>
        public int MinimumOutputValue => 0;

        /// <summary>255.</summary>
        public int MaximumOutputValue => 255;

        /// <summary>True while the options' window is the one read last.</summary>
        public bool IsValid => mCenter == mOptions.WindowCenter && mWidth == System.Math.Max(1, mOptions.WindowWidth);

        /// <summary>Reads the window from the options (a width below 1 counts as 1).</summary>
        public void Recalculate()
        {
            mCenter = mOptions.WindowCenter;
            mWidth = System.Math.Max(1, mOptions.WindowWidth);
        }
    }
}
