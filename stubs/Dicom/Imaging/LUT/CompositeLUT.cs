// Stand-in for the DICOM library's CompositeLUT (fo-dicom 4.x shape): lookup tables applied one after the other.
using System.Collections.Generic;
using System.Linq;

namespace Dicom.Imaging.LUT
{
    /// <summary>A chain of lookup tables, applied in the order added.</summary>
    public class CompositeLUT : ILUT
    {
        private readonly List<ILUT> mLuts = new List<ILUT>();

        /// <summary>Appends a table to the chain.</summary>
        public void Add(ILUT _lut)
        {
            mLuts.Add(_lut);
        }

        /// <summary>The input passed through every table.</summary>
        public int this[int _value] => mLuts.Aggregate(_value, (v, lut) => lut[v]);

        /// <summary>The last table's smallest output.</summary>
        public int MinimumOutputValue => mLuts.Last().MinimumOutputValue;

        /// <summary>The last table's largest output.</summary>
        public int MaximumOutputValue => mLuts.Last().MaximumOutputValue;

        /// <summary>True when every table is valid.</summary>
        public bool IsValid => mLuts.All(l => l.IsValid);

        /// <summary>Recalculates every table.</summary>
        public void Recalculate()
        {
            mLuts.ForEach(l => l.Recalculate());
        }
    }
}
