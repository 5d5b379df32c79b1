// Stand-in for the DICOM library's ModalityLUT (fo-dicom 4.0 shape): the modality rescale, stored value * slope + intercept.
using System;

namespace Dicom.Imaging.LUT
{
    /// <summary>The modality rescale: stored value * slope + intercept.</summary>
    public class ModalityLUT : ILUT
    {
        private readonly GrayscaleRenderOptions mOptions;

        /// <summary>Uses the options' slope, intercept and bit depth.</summary>
        public ModalityLUT(GrayscaleRenderOptions _options)
        {
            mOptions = _options;
        }

        /// <summary>The rescaled value, truncated to int.</summary>
        public int this[int _value] => (int)(_value * mOptions.RescaleSlope + mOptions.RescaleIntercept);

        /// <summary>The rescaled smallest or largest stored value, whichever is smaller.</summary>
        public int MinimumOutputValue => Math.Min(this[mOptions.BitDepth.MinimumValue], this[mOptions.BitDepth.MaximumValue]);

        /// <summary>The rescaled smallest or largest stored value, whichever is larger.</summary>
        public int MaximumOutputValue => Math.Max(this[mOptions.BitDepth.MinimumValue], this[mOptions.BitDepth.MaximumValue]);

        /// <summary>Always valid: it reads the options on each lookup.</summary>
        public bool IsValid => true;

        /// <summary>Nothing to do.</summary>
        public void Recalculate()
        {
        }
    }
}
