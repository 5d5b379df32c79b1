// Stand-in for the DICOM library's PaletteColorLUT (fo-dicom 4.x shape): stored values to colours of a palette.
namespace Dicom.Imaging.LUT
{
    /// <summary>Maps stored values to the packed colours of a palette whose first entry stands for _first_entry.</summary>
    public class PaletteColorLUT : ILUT
    {
        private readonly int mFirstEntry;
        private readonly Color32[] mPalette;

        /// <summary>Uses the palette from _first_entry on.</summary>
        public PaletteColorLUT(int _first_entry, Color32[] _palette)
        {
            mFirstEntry = _first_entry;
            mPalette = _palette;
        }

        /// <summary>The packed colour (values outside the palette take its first or last entry).</summary>
        public int this[int _value]
        {
            get
            {
                int i = _value - mFirstEntry;
                return mPalette[i < 0 ? 0 : i >= mPalette.Length ? mPalette.Length - 1 : i].Value;
            }
        }

        /// <summary>int.MinValue: outputs are packed colours.</summary>
        public int MinimumOutputValue => int.MinValue;

        /// <summary>int.MaxValue.</summary>
        public int MaximumOutputValue => int.MaxValue;

        /// <summary>Always valid.</summary>
        public bool IsValid => true;

        /// <summary>Nothing to do.</summary>
        public void Recalculate()
        {
        }
    }
}
