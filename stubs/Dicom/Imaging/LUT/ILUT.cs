// Stand-in for the DICOM library's ILUT (fo-dicom 4.x shape): a lookup table from int to int.
namespace Dicom.Imaging.LUT
{
    /// <summary>A lookup table: maps an input value to an output value.</summary>
    public interface ILUT
    {
        /// <summary>The output for an input value.</summary>
        int this[int _value] { get; }

        /// <summary>The smallest output.</summary>
        int MinimumOutputValue { get; }

        /// <summary>The largest output.</summary>
        int MaximumOutputValue { get; }

        /// <summary>False when Recalculate must run before use.</summary>
        bool IsValid { get; }

        /// <summary>Reads its settings again.</summary>
        void Recalculate();
    }
}
