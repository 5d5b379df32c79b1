// Stand-in for the DICOM library's PhotometricInterpretation (fo-dicom 4.x shape): the value of (0028,0004).
namespace Dicom.Imaging
{
    /// <summary>A photometric interpretation, compared by value.</summary>
    public sealed class PhotometricInterpretation
    {
        /// <summary>MONOCHROME1: minimum is white.</summary>
        public static readonly PhotometricInterpretation Monochrome1 = new PhotometricInterpretation("MONOCHROME1");

        /// <summary>MONOCHROME2: minimum is black.</summary>
        public static readonly PhotometricInterpretation Monochrome2 = new PhotometricInterpretation("MONOCHROME2");

        /// <summary>PALETTE COLOR.</summary>
        public static readonly PhotometricInterpretation PaletteColor = new PhotometricInterpretation("PALETTE COLOR");

        /// <summary>RGB.</summary>
        public static readonly PhotometricInterpretation Rgb = new PhotometricInterpretation("RGB");

        /// <summary>YBR_FULL.</summary>
        public static readonly PhotometricInterpretation YbrFull = new PhotometricInterpretation("YBR_FULL");

        /// <summary>YBR_FULL_422.</summary>
        public static readonly PhotometricInterpretation YbrFull422 = new PhotometricInterpretation("YBR_FULL_422");

        /// <summary>YBR_PARTIAL_422.</summary>
        public static readonly PhotometricInterpretation YbrPartial422 = new PhotometricInterpretation("YBR_PARTIAL_422");

        /// <summary>YBR_ICT.</summary>
        public static readonly PhotometricInterpretation YbrIct = new PhotometricInterpretation("YBR_ICT");

        /// <summary>YBR_RCT.</summary>
        public static readonly PhotometricInterpretation YbrRct = new PhotometricInterpretation("YBR_RCT");

        private PhotometricInterpretation(string _value)
        {
            Value = _value;
        }

        /// <summary>The defined term, e.g. "MONOCHROME2".</summary>
        public string Value { get; }

        /// <summary>The interpretation with this defined term.</summary>
        public static PhotometricInterpretation Parse(string _value)
        {
            return new PhotometricInterpretation(_value.Trim());
        }

        /// <summary>The defined term.</summary>
        public override string ToString()
        {
            return Value;
        }

        /// <summary>Equal when the values are equal.</summary>
        public override bool Equals(object _other)
        {
            return _other is PhotometricInterpretation pi && pi.Value == Value;
        }

        /// <summary>Hash of the value.</summary>
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        /// <summary>Equal when the values are equal (null-safe).</summary>
        public static bool operator ==(PhotometricInterpretation _a, PhotometricInterpretation _b)
        {
            return _a is null ? _b is null : _a.Equals(_b);
        }

        /// <summary>Not equal.</summary>
        public static bool operator !=(PhotometricInterpretation _a, PhotometricInterpretation _b)
        {
            return !(_a == _b);
        }
    }
}
