// Stand-in for the DICOM library's DicomTransferSyntax (fo-dicom 4.x shape): the transfer syntaxes by UID.
using System.Collections.Concurrent;

namespace Dicom
{
    /// <summary>A transfer syntax: VR encoding, byte order and whether pixel data are encapsulated.</summary>
    public sealed class DicomTransferSyntax
    {
        private static readonly ConcurrentDictionary<string, DicomTransferSyntax> mKnown = new ConcurrentDictionary<string, DicomTransferSyntax>();

        /// <summary>Implicit VR Little Endian (1.2.840.10008.1.2).</summary>
        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = Parse("1.2.840.10008.1.2");

        /// <summary>Explicit VR Little Endian (1.2.840.10008.1.2.1).</summary>
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = Parse("1.2.840.10008.1.2.1");

        /// <summary>Explicit VR Big Endian (1.2.840.10008.1.2.2, retired).</summary>
        public static readonly DicomTransferSyntax ExplicitVRBigEndian = Parse("1.2.840.10008.1.2.2");

        /// <summary>Deflated Explicit VR Little Endian (1.2.840.10008.1.2.1.99).</summary>
        public static readonly DicomTransferSyntax DeflatedExplicitVRLittleEndian = Parse("1.2.840.10008.1.2.1.99");

        /// <summary>JPEG Baseline, process 1 (1.2.840.10008.1.2.4.50).</summary>
        public static readonly DicomTransferSyntax JPEGProcess1 = Parse("1.2.840.10008.1.2.4.50");

        /// <summary>JPEG Extended, processes 2 and 4 (1.2.840.10008.1.2.4.51).</summary>
        public static readonly DicomTransferSyntax JPEGProcess2_4 = Parse("1.2.840.10008.1.2.4.51");

        private DicomTransferSyntax(string _uid)
        {
            UID = new DicomUID(_uid);
            IsExplicitVR = _uid != "1.2.840.10008.1.2";
            // Every transfer syntax but the four native ones encapsulates its pixel data.
            IsEncapsulated = IsExplicitVR && _uid != "1.2.840.10008.1.2.1" && _uid != "1.2.840.10008.1.2.2"
                && _uid != "1.2.840.10008.1.2.1.99";
        }

        /// <summary>The UID.</summary>
        public DicomUID UID { get; }

        /// <summary>True when elements carry their VR.</summary>
        public bool IsExplicitVR { get; }

        /// <summary>True when pixel data are encapsulated (compressed) fragments.</summary>
        public bool IsEncapsulated { get; }

        /// <summary>The transfer syntax with this UID (one instance per UID).</summary>
        public static DicomTransferSyntax Parse(string _uid)
        {
            return mKnown.GetOrAdd(_uid.Trim('\0', ' '), u => new DicomTransferSyntax(u));
        }

        /// <summary>The UID string.</summary>
        public override string ToString()
        {
            return UID.UID;
        }
    }
}
