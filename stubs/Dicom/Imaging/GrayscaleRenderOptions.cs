// Stand-in for the DICOM library's GrayscaleRenderOptions (fo-dicom 4.x shape): rescale, window and colour map of a grey-scale image.
using System.Linq;

namespace Dicom.Imaging
{
    /// <summary>How stored grey values become displayed colours: modality rescale, VOI window, colour map.</summary>
    public class GrayscaleRenderOptions
    {
        private GrayscaleRenderOptions(BitDepth _bit_depth)
        {
            BitDepth = _bit_depth;
        }

        /// <summary>The stored values' bit depth.</summary>
        public BitDepth BitDepth { get; }

        /// <summary>Rescale slope (1 when absent).</summary>
        public double RescaleSlope { get; private set; }

        /// <summary>Rescale intercept (0 when absent).</summary>
        public double RescaleIntercept { get; private set; }

        /// <summary>Window centre, in rescaled units.</summary>
        public double WindowCenter { get; set; }

        /// <summary>Window width, in rescaled units.</summary>
        public double WindowWidth { get; set; }

        /// <summary>True to invert the output.</summary>
        public bool Invert { get; set; }

        /// <summary>256 output colours (grey; reversed for MONOCHROME1).</summary>
        public Color32[] ColorMap { get; set; }

        /// <summary>The options of a data set: rescale from its tags, the first window from its tags or else the whole stored range.</summary>
        public static GrayscaleRenderOptions FromDataset(DicomDataset _dataset)
        {
            var options = new GrayscaleRenderOptions(BitDepth.FromDataset(_dataset))
            {
                RescaleSlope = _dataset.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1.0),
                RescaleIntercept = _dataset.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0.0),
            };
            if (_dataset.TryGetValues(DicomTag.WindowCenter, out double[] centers) && centers.Length > 0
                && _dataset.TryGetValues(DicomTag.WindowWidth, out double[] widths) && widths.Length > 0)
            {
                options.WindowCenter = centers[0];
                options.WindowWidth = widths[0];
            }
            else
            {
                double rescaled_minimum = options.BitDepth.MinimumValue * options.RescaleSlope + options.RescaleIntercept;
                double rescaled_maximum = options.BitDepth.MaximumValue * options.RescaleSlope + options.RescaleIntercept;
                options.WindowWidth = System.Math.Abs(rescaled_maximum - rescaled_minimum) + 1;
                options.WindowCenter = (rescaled_minimum + rescaled_maximum + 1) / 2;
            }
            bool monochrome1 = DicomPixelData.Create(_dataset).PhotometricInterpretation == PhotometricInterpretation.Monochrome1;
            options.ColorMap = Enumerable.Range(0, 256).Select(i => (byte)(monochrome1 ? 255 - i : i)).Select(g => new Color32(255, g, g, g)).ToArray();
            return options;
        }
    }
}
