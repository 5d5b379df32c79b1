// Stand-in for the DICOM library's DicomItem (fo-dicom 4.x shape): one entry of a data set, an element or a sequence.
namespace Dicom
{
    /// <summary>One entry of a data set: its tag and value representation.</summary>
    public abstract class DicomItem
    {
        internal DicomItem(DicomTag _tag, DicomVR _vr)
        {
            Tag = _tag;
            ValueRepresentation = _vr;
        }

        /// <summary>The tag.</summary>
        public DicomTag Tag { get; }

        /// <summary>The value representation.</summary>
        public DicomVR ValueRepresentation { get; }

        /// <summary>Tag and VR.</summary>
        public override string ToString()
        {
            return Tag + " " + ValueRepresentation;
        }
    }
}
