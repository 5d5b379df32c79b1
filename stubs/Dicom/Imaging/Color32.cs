// Stand-in for the DICOM library's Color32 (fo-dicom 4.x shape): an ARGB colour packed in an int.
namespace Dicom.Imaging
{
    /// <summary>A 32-bit ARGB colour.</summary>
    public struct Color32
    {
        /// <summary>Creates a colour from its channels.</summary>
        public Color32(byte _a, byte _r, byte _g, byte _b)
        {
            Value = (_a << 24) | (_r << 16) | (_g << 8) | _b;
        }

        /// <summary>The packed value A&lt;&lt;24 | R&lt;&lt;16 | G&lt;&lt;8 | B.</summary>
        public int Value { get; }

        /// <summary>Alpha.</summary>
        public byte A => (byte)(Value >> 24);

        /// <summary>Red.</summary>
        public byte R => (byte)(Value >> 16);

        /// <summary>Green.</summary>
        public byte G => (byte)(Value >> 8);

        /// <summary>Blue.</summary>
        public byte B => (byte)Value;
    }
}
