// Stand-in for the DICOM library's PrecalculatedLUT (fo-dicom 4.x shape): another table tabulated over an input range.
namespace Dicom.Imaging.LUT
{
    /// <summary>Tabulates a lookup table over [min, max]; inputs are clamped to that range.</summary>
    public class PrecalculatedLUT : ILUT
    {
        // Ranges wider than this (e.g. 32-bit data) are not tabulated but looked up directly.
        private const long MaxTableSize = 1 << 20;
        private readonly ILUT mLut;
        private readonly int mMin;
        private readonly int mMax;
        private int[] mTable;

        /// <summary>Tabulates _lut over [_min, _max].</summary>
        public PrecalculatedLUT(ILUT _lut, int _min, int _max)
        {
            mLut = _lut;
            mMin = _min;
            mMax = _max;
            Recalculate();
        }

        /// <summary>The output for the input clamped to the range.</summary>
        public int this[int _value]
        {
            get
            {
                int v = _value < mMin ? mMin : _value > mMax ? mMax : _value;
                return mTable == null ? mLut[v] : mTable[(long)v - mMin];
            }
        }

        /// <summary>The table's smallest output.</summary>
        public int MinimumOutputValue => mLut.MinimumOutputValue;

        /// <summary>The table's largest output.</summary>
        public int MaximumOutputValue => mLut.MaximumOutputValue;

        /// <summary>True when the tabulated table is valid.</summary>
        public bool IsValid => mLut.IsValid;

        /// <summary>Recalculates the table and tabulates it again.</summary>
        public void Recalculate()
        {
            mLut.Recalculate();
            long size = (long)mMax - mMin + 1;
            mTable = size > 0 && size <= MaxTableSize ? new int[size] : null;
            for (long i = 0; mTable != null && i < size; i++)
                mTable[i] = mLut[(int)(mMin + i)];
        }
    }
}
