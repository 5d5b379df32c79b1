// Stand-in for the DICOM library's DicomVR (fo-dicom 4.x shape): a value representation, one instance per code.
using System.Collections.Concurrent;

namespace Dicom
{
    /// <summary>A value representation (two-letter code such as "DS" or "SQ").</summary>
    public sealed class DicomVR
    {
        private static readonly ConcurrentDictionary<string, DicomVR> mKnown = new ConcurrentDictionary<string, DicomVR>();

        private DicomVR(string _code)
        {
            Code = _code;
        }

        /// <summary>The two-letter code.</summary>
        public string Code { get; }

        /// <summary>The code.</summary>
        public override string ToString()
        {
            return Code;
        }

        internal static DicomVR Get(string _code)
        {
            return mKnown.GetOrAdd(_code, c => new DicomVR(c));
        }

        // Text VRs; LT, ST, UT and UR hold one value, the others split at backslashes.
        internal bool IsText => "AE AS CS DA DS DT IS LO LT PN SH ST TM UC UI UR UT".Contains(Code);

        internal bool IsSingleText => Code == "LT" || Code == "ST" || Code == "UT" || Code == "UR";

        // VRs that carry a 4-byte length in explicit VR.
        internal bool HasLongLength => "OB OD OF OL OV OW SQ SV UC UN UR UT UV".Contains(Code);
    }
}
