// Stand-in for the DICOM library's GenericGrayscalePipeline (fo-dicom 4.x shape): modality rescale, VOI window, output colours.
using Dicom.Imaging.LUT;

namespace Dicom.Imaging.Render
{
    /// <summary>The grey-scale pipeline: rescale (when not identity), linear VOI window to 0..255, colour map, optional invert.</summary>
    public class GenericGrayscalePipeline : IPipeline
    {
        private readonly GrayscaleRenderOptions mOptions;
        private ILUT mLut;

        /// <summary>Renders with the options as they are when LUT is first read.</summary>
        public GenericGrayscalePipeline(GrayscaleRenderOptions _options)
        {
            mOptions = _options;
        }

        /// <summary>The chain, tabulated over the stored range.</summary>
        public ILUT LUT
        {
            get
            {
                if (mLut == null)
                {
                    var chain = new CompositeLUT();
                    if (mOptions.RescaleSlope != 1.0 || mOptions.RescaleIntercept != 0.0)
                        chain.Add(new ModalityLUT(mOptions));
                    chain.Add(VOILUT.Create(mOptions));
                    var output = new OutputLUT(mOptions);
                    chain.Add(output);
                    if (mOptions.Invert)
                        chain.Add(new InvertLUT(output.MinimumOutputValue, output.MaximumOutputValue));
                    mLut = new PrecalculatedLUT(chain, mOptions.BitDepth.MinimumValue, mOptions.BitDepth.MaximumValue);
                }
                return mLut;
            }
        }
    }
}
