// Stand-in for the DICOM library's DicomSequence (fo-dicom 4.x shape): an SQ element and its items.
using System.Collections;
using System.Collections.Generic;

namespace Dicom
{
    /// <summary>A sequence: an ordered list of item data sets.</summary>
    public class DicomSequence : DicomItem, IEnumerable<DicomDataset>
    {
        internal DicomSequence(DicomTag _tag)
            : base(_tag, DicomVR.Get("SQ"))
        {
        }

        /// <summary>The items.</summary>
        public IList<DicomDataset> Items { get; } = new List<DicomDataset>();

        /// <summary>Enumerates the items.</summary>
        public IEnumerator<DicomDataset> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
