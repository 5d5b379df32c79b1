// Stand-in for the DICOM library's InvertLUT (fo-dicom 4.x shape): reverses a range of values.
namespace Dicom.Imaging.LUT
{
    /// <summary>Maps v to (max - v) + min.</summary>
    public class InvertLUT : ILUT
    {
        /// <summary>Inverts within [_min, _max].</summary>
        public InvertLUT(int _min, int _max)
        {
            MinimumOutputValue = _min;
            MaximumOutputValue = _max;
        }

        /// <summary>(max - v) + min (wrapping, so over the whole int range it is the bitwise complement).</summary>
        public int this[int _value] => unchecked(MaximumOutputValue - _value + MinimumOutputValue);

        /// <summary>The range's low end.</summary>
        public int MinimumOutputValue { get; }

        /// <summary>The range's high end.</summary>
        public int MaximumOutputValue { get; }

        /// <summary>Always valid.</summary>
        public bool IsValid => true;

        /// <summary>Nothing to do.</summary>
        public void Recalculate()
        {
        }
    }
}
