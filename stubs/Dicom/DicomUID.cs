// Stand-in for the DICOM library's DicomUID (fo-dicom 4.x shape): a UID value.
namespace Dicom
{
    /// <summary>A DICOM unique identifier.</summary>
    public sealed class DicomUID
    {
        internal DicomUID(string _uid)
        {
            UID = _uid;
        }

        /// <summary>The dotted UID string.</summary>
        public string UID { get; }

        /// <summary>The UID string.</summary>
        public override string ToString()
        {
            return UID;
        }

        /// <summary>Equal when the UID strings are equal.</summary>
        public override bool Equals(object _other)
        {
            return _other is DicomUID uid && uid.UID == UID;
        }

        /// <summary>Hash of the UID string.</summary>
        public override int GetHashCode()
        {
            return UID.GetHashCode();
        }

        /// <summary>Equal when the UID strings are equal (null-safe).</summary>
        public static bool operator ==(DicomUID _a, DicomUID _b)
        {
            return _a is null ? _b is null : _a.Equals(_b);
        }

        /// <summary>Not equal.</summary>
        public static bool operator !=(DicomUID _a, DicomUID _b)
        {
            return !(_a == _b);
        }
    }
}
