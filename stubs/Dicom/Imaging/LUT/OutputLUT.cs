// Stand-in for the DICOM library's OutputLUT (fo-dicom 4.x shape): 0..255 grey levels to packed ARGB colours through the colour map.
namespace Dicom.Imaging.LUT
{
    /// <summary>Maps 0..255 to the packed colours of the options' colour map.</summary>
    public class OutputLUT : ILUT
    {
        private readonly GrayscaleRenderOptions mOptions;
        private Color32[] mColorMap;

        /// <summary>Uses the options' colour map.</summary>
        public OutputLUT(GrayscaleRenderOptions _options)
        {
            mOptions = _options;
            Recalculate();
        }

        /// <summary>The packed colour for a level (clamped to 0..255).</summary>
        public int this[int _value] => mColorMap[_value < 0 ? 0 : _value > 255 ? 255 : _value].Value;

        /// <summary>int.MinValue: outputs are packed colours over the whole int range.</summary>
        public int MinimumOutputValue => int.MinValue;

        /// <summary>int.MaxValue.</summary>
        public int MaximumOutputValue => int.MaxValue;

        /// <summary>True while the options' colour map is the one read last.</summary>
        public bool IsValid => mColorMap == mOptions.ColorMap;

        /// <summary>Reads the colour map from the options.</summary>
        public void Recalculate()
        {
            mColorMap = mOptions.ColorMap;
        }
    }
}
