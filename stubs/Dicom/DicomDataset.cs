// Stand-in for the DICOM library's DicomDataset (fo-dicom 4.x shape): the elements and sequences of a data set and typed reads of their values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Dicom
{
    /// <summary>A data set: elements and sequences by tag, enumerated in tag order.</summary>
    public class DicomDataset : IEnumerable<DicomItem>
    {
        private readonly SortedDictionary<DicomTag, DicomItem> mItems = new SortedDictionary<DicomTag, DicomItem>();

        /// <summary>Creates an empty data set (explicit VR little endian).</summary>
        public DicomDataset()
        {
            InternalTransferSyntax = DicomTransferSyntax.ExplicitVRLittleEndian;
        }

        /// <summary>The transfer syntax the data set was read in.</summary>
        public DicomTransferSyntax InternalTransferSyntax { get; internal set; }

        /// <summary>True when the data set holds the tag.</summary>
        public bool Contains(DicomTag _tag)
        {
            return mItems.ContainsKey(_tag);
        }

        /// <summary>The whole value as a string (several values joined by backslashes); throws when absent.</summary>
        public string GetString(DicomTag _tag)
        {
            return GetElement(_tag).Text;
        }

        /// <summary>The whole value as a string, or false when absent.</summary>
        public bool TryGetString(DicomTag _tag, out string _value)
        {
            _value = (Find(_tag) as DicomElement)?.Text;
            return _value != null;
        }

        /// <summary>The values as T: text values parsed (invariant culture), binary values converted.</summary>
        public T[] GetValues<T>(DicomTag _tag)
        {
            object[] values = GetElement(_tag).Values;
            var result = new T[values.Length];
            for (int i = 0; i < values.Length; i++)
                result[i] = ConvertValue<T>(values[i]);
            return result;
        }

        /// <summary>The values as T, or false when absent or not convertible.</summary>
        public bool TryGetValues<T>(DicomTag _tag, out T[] _values)
        {
            try
            {
                _values = GetValues<T>(_tag);
                return true;
            }
            catch (Exception ex) when (ex is DicomDataException || ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                _values = null;
                return false;
            }
        }

        /// <summary>The value at an index as T; throws when absent or out of range.</summary>
        public T GetValue<T>(DicomTag _tag, int _index)
        {
            T[] values = GetValues<T>(_tag);
            if (_index < 0 || _index >= values.Length)
                throw new DicomDataException($"Tag {_tag} has no value at index {_index}");
            return values[_index];
        }

        /// <summary>The single value as T, or the default when absent, empty, multi-valued or not convertible.</summary>
        public T GetSingleValueOrDefault<T>(DicomTag _tag, T _default)
        {
            return TryGetValues(_tag, out T[] values) && values.Length == 1 ? values[0] : _default;
        }

        /// <summary>The sequence; throws when absent or not a sequence.</summary>
        public DicomSequence GetSequence(DicomTag _tag)
        {
            return Find(_tag) as DicomSequence ?? throw new DicomDataException($"Sequence {_tag} not found");
        }

        /// <summary>The sequence, or false when absent.</summary>
        public bool TryGetSequence(DicomTag _tag, out DicomSequence _sequence)
        {
            _sequence = Find(_tag) as DicomSequence;
            return _sequence != null;
        }

        /// <summary>Enumerates the items in tag order.</summary>
        public IEnumerator<DicomItem> GetEnumerator()
        {
            return mItems.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void AddOrUpdate(DicomItem _item)
        {
            mItems[_item.Tag] = _item;
        }

        internal void Remove(DicomTag _tag)
        {
            mItems.Remove(_tag);
        }

        internal DicomItem Find(DicomTag _tag)
        {
            return mItems.TryGetValue(_tag, out DicomItem item) ? item : null;
        }

        private DicomElement GetElement(DicomTag _tag)
        {
            return Find(_tag) as DicomElement ?? throw new DicomDataException($"Tag {_tag} not found in data set");
        }

        private static T ConvertValue<T>(object _value)
        {
            if (_value is T same)
                return same;
            if (typeof(T) == typeof(string))
                return (T)(object)Convert.ToString(_value, CultureInfo.InvariantCulture);
            if (_value is string text)
            {
                if (typeof(T) == typeof(decimal))
                    return (T)(object)decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                _value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return (T)Convert.ChangeType(_value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
