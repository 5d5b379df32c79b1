using System.Collections.Generic;
using Dicom;

namespace Pop
{
    /// <summary>
    /// The values of a data set that the loader builds objects from: a DICOM file's data set or the XML stored for it.
    /// </summary>
    internal interface IDatasetSource
    {
        /// <summary>
        /// True when the data set holds the tag (with or without a value).
        /// </summary>
        bool Contains(DicomTag _tag);

        /// <summary>
        /// The whole value as text, several values joined by backslashes; false when absent.
        /// </summary>
        bool TryGetString(DicomTag _tag, out string _value);

        /// <summary>
        /// The values as integers; false when absent or not convertible.
        /// </summary>
        bool TryGetInts(DicomTag _tag, out int[] _values);

        /// <summary>
        /// The values as doubles; false when absent or not convertible.
        /// </summary>
        bool TryGetDoubles(DicomTag _tag, out double[] _values);

        /// <summary>
        /// The items of a sequence; false when absent.
        /// </summary>
        bool TryGetItems(DicomTag _tag, out IEnumerable<IDatasetSource> _items);
    }
}
