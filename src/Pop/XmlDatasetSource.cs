/*
 * Stores a DICOM data set as flat XML and reads it back through the same IDatasetSource queries
 * the loader uses on a file. ToXml walks the data set recursively through ToElements. The
 * constructor indexes the root's direct E children by tag key, so each sequence item becomes its
 * own XmlDatasetSource over that item's element. The Try methods share that lookup: TryGetString
 * rejects sequences, TryGetDoubles and TryGetInts build on it, and TryGetItems rejects tags that
 * carry values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Dicom;

namespace Pop
{
    /// <summary>
    /// A data set in the XML form stored with an object (Objects.Data): under the root, one element E per value with
    /// t (the tag as decimal "group,element"), i (the value's index) and v (the value); a sequence has one E per item
    /// (t, i, no v) holding the item's elements; an element without a value kept (empty, or binary such as pixel
    /// data) is an E with t only.
    /// </summary>
    internal class XmlDatasetSource : IDatasetSource
    {
        private const string Element = "E";

        /// <summary>
        /// VRs whose values are binary data, left out of the XML.
        /// </summary>
        private static readonly HashSet<string> mBinaryVRs = new HashSet<string> { "OB", "OD", "OF", "OL", "OV", "OW", "UN" };

        public XmlDatasetSource(XElement _element)
        {
            // An ILookup gives an empty sequence for an absent key, so indexing it never throws;
            // Contains is what tells an absent tag apart.
            mElements = _element.Elements(Element).ToLookup(element => (string)element.Attribute("t"));
        }

        /// <summary>
        /// Reads the stored XML.
        /// </summary>
        public static XmlDatasetSource Parse(string _xml)
        {
            return new XmlDatasetSource(XElement.Parse(_xml));
        }

        /// <summary>
        /// The XML form of a data set.
        /// </summary>
        public static string ToXml(DicomDataset _dataset)
        {
            return new XElement("Dataset", ToElements(_dataset)).ToString(SaveOptions.DisableFormatting);
        }

        public bool Contains(DicomTag _tag)
        {
            return mElements.Contains(Key(_tag));
        }

        public bool TryGetString(DicomTag _tag, out string _value)
        {
            _value = null;
            // A tag written with t only (empty value, binary VR or empty sequence) passes and
            // yields an empty string; a sequence with items fails.
            if (!Contains(_tag) || mElements[Key(_tag)].Any(IsItem))
            {
                return false;
            }
            // Values are ordered by i, so v "1.5" at i 0 and v "2" at i 1 give "1.5\2".
            _value = string.Join("\\", Values(_tag));
            return true;
        }

        public bool TryGetInts(DicomTag _tag, out int[] _values)
        {
            _values = null;
            if (!TryGetDoubles(_tag, out double[] values))
            {
                return false;
            }
            try
            {
                // Convert.ToInt32 rounds to the nearest integer with halves to even, so 2.5 gives
                // 2 and 3.5 gives 4; a value outside the int range throws OverflowException, which
                // becomes false.
                _values = values.Select(value => Convert.ToInt32(value)).ToArray();
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        public bool TryGetDoubles(DicomTag _tag, out double[] _values)
        {
            _values = null;
            // Used only as the presence and not-a-sequence check; the numbers are parsed from the
            // separate v attributes, not from the joined text.
            if (!TryGetString(_tag, out string _))
            {
                return false;
            }
            var values = new List<double>();
            foreach (string text in Values(_tag))
            {
                // One unparseable value fails the whole tag; the invariant culture keeps the
                // decimal point independent of the machine's locale.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    return false;
                }
                values.Add(value);
            }
            _values = values.ToArray();
            return true;
        }

        public bool TryGetItems(DicomTag _tag, out IEnumerable<IDatasetSource> _items)
        {
            _items = null;
            // A tag with any value is not a sequence; a t-only entry passes with no items, so an
            // empty sequence and an empty element both give an empty list.
            if (!Contains(_tag) || mElements[Key(_tag)].Any(element => element.Attribute("v") != null))
            {
                return false;
            }
            _items = mElements[Key(_tag)].Where(IsItem).OrderBy(Index).Select(item => (IDatasetSource)new XmlDatasetSource(item)).ToArray();
            return true;
        }

        private IEnumerable<string> Values(DicomTag _tag)
        {
            return mElements[Key(_tag)].Where(element => element.Attribute("v") != null).OrderBy(Index).Select(element => (string)element.Attribute("v"));
        }

        private static bool IsItem(XElement _element)
        {
            return _element.Attribute("i") != null && _element.Attribute("v") == null;
        }

        private static int Index(XElement _element)
        {
            // Throws when i is missing; it is applied only to value and item elements, which
            // ToElements always writes with i.
            return (int)_element.Attribute("i");
        }

        private static string Key(DicomTag _tag)
        {
            // Decimal, not hex: tag (0008,0018) becomes "8,24", and ToElements and the lookups
            // must build keys the same way.
            return _tag.Group.ToString(CultureInfo.InvariantCulture) + "," + _tag.Element.ToString(CultureInfo.InvariantCulture);
        }

        private static IEnumerable<XElement> ToElements(DicomDataset _dataset)
        {
            foreach (DicomItem item in _dataset)
            {
                string tag = Key(item.Tag);
                if (item is DicomSequence sequence)
                {
                    if (sequence.Items.Count == 0)
                    {
                        // An empty sequence still gets a t-only E so that Contains finds the tag.
                        yield return new XElement(Element, new XAttribute("t", tag));
                    }
                    for (int i = 0; i < sequence.Items.Count; i++)
                    {
                        yield return new XElement(Element, new XAttribute("t", tag), new XAttribute("i", i), ToElements(sequence.Items[i]));
                    }
                    continue;
                }
                // Binary values are not turned into text; such a tag is kept as a t-only entry, so
                // its presence is still recorded.
                string[] values = mBinaryVRs.Contains(item.ValueRepresentation.Code) ? new string[0] : _dataset.GetValues<string>(item.Tag);
                if (values.Length == 0)
                {
                    yield return new XElement(Element, new XAttribute("t", tag));
                }
                for (int i = 0; i < values.Length; i++)
                {
                    yield return new XElement(Element, new XAttribute("t", tag), new XAttribute("i", i), new XAttribute("v", XmlText(values[i])));
                }
            }
        }

        /// <summary>
        /// The text without the characters XML cannot hold (control characters such as ESC).
        /// </summary>
        private static string XmlText(string _text)
        {
            var text = new StringBuilder(_text.Length);
            for (int i = 0; i < _text.Length; i++)
            {
                if (XmlConvert.IsXmlChar(_text[i]))
                {
                    text.Append(_text[i]);
                }
                else if (i + 1 < _text.Length && XmlConvert.IsXmlSurrogatePair(_text[i + 1], _text[i]))
                {
                    // A valid high-low surrogate pair is copied whole and i skips its low half; a
                    // lone surrogate is dropped like any other non-XML character.
                    text.Append(_text, i++, 2);
                }
            }
            return text.ToString();
        }

        private readonly ILookup<string, XElement> mElements;
    }
}
