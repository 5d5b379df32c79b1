/*
 * Adapts a fo-dicom DicomDataset to IDatasetSource, so the loader and the DatasetValues helpers
 * read a parsed file the same way as the XML stored for it. Each member forwards to the wrapped
 * data set's own Contains or Try method.
 */
using System.Collections.Generic;
using System.Linq;
using Dicom;

namespace Pop
{
    /// <summary>
    /// The values of a DICOM data set read from a file.
    /// </summary>
    internal class DicomDatasetSource : IDatasetSource
    {
        public DicomDatasetSource(DicomDataset _dataset)
        {
            Dataset = _dataset;
        }

        public DicomDataset Dataset { get; }

        public bool Contains(DicomTag _tag)
        {
            return Dataset.Contains(_tag);
        }

        public bool TryGetString(DicomTag _tag, out string _value)
        {
            return Dataset.TryGetString(_tag, out _value);
        }

        public bool TryGetInts(DicomTag _tag, out int[] _values)
        {
            return Dataset.TryGetValues(_tag, out _values);
        }

        public bool TryGetDoubles(DicomTag _tag, out double[] _values)
        {
            return Dataset.TryGetValues(_tag, out _values);
        }

        public bool TryGetItems(DicomTag _tag, out IEnumerable<IDatasetSource> _items)
        {
            _items = null;
            if (!Dataset.TryGetSequence(_tag, out DicomSequence sequence))
            {
                return false;
            }
            // Each item is wrapped and the wrappers are put into an array here, so callers can
            // enumerate the result more than once without rebuilding it.
            _items = sequence.Items.Select(item => (IDatasetSource)new DicomDatasetSource(item)).ToArray();
            return true;
        }
    }
}
