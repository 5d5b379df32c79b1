// Stand-in for the DICOM library's DicomElement (fo-dicom 4.x shape): an element with its raw little-endian value.
using System;
using System.Globalization;
using System.Text;

namespace Dicom
{
    /// <summary>An element: tag, VR and value bytes (little endian).</summary>
    public class DicomElement : DicomItem
    {
        private object[] mValues;

        internal DicomElement(DicomTag _tag, DicomVR _vr, byte[] _data, Encoding _encoding)
            : base(_tag, _vr)
        {
            Data = _data;
            // A missing encoding falls back to Latin-1 in this stub, so text read with no
            // character set is decoded as Latin-1.
            Encoding = _encoding ?? Encoding.Latin1;
        }

        /// <summary>The number of values.</summary>
        public int Count => Values.Length;

        internal byte[] Data { get; }

        private Encoding Encoding { get; }

        // Text VRs: the whole string without trailing padding. Binary VRs: the values joined by backslashes.
        internal string Text
        {
            get
            {
                if (ValueRepresentation.IsText)
                    return Encoding.GetString(Data).TrimEnd('\0', ' ');
                return string.Join("\\", Array.ConvertAll(Values, v => Convert.ToString(v, CultureInfo.InvariantCulture)));
            }
        }

        // The values: strings for text VRs, numbers for binary VRs (AT as "ggggeeee").
        internal object[] Values
        {
            get
            {
                if (mValues == null)
                    mValues = Parse();
                return mValues;
            }
        }

        private object[] Parse()
        {
            string vr = ValueRepresentation.Code;
            if (ValueRepresentation.IsText)
            {
                string text = Text;
                if (text.Length == 0)
                    return new object[0];
                if (ValueRepresentation.IsSingleText)
                    return new object[] { text };
                return Array.ConvertAll(text.Split('\\'), s => (object)s.Trim(' ', '\0'));
            }
            int size = vr == "US" || vr == "SS" || vr == "OW" ? 2 : vr == "FD" || vr == "OD" || vr == "SV" || vr == "UV" ? 8
                : vr == "UL" || vr == "SL" || vr == "FL" || vr == "OF" || vr == "OL" || vr == "AT" ? 4 : 1;
            var values = new object[Data.Length / size];
            for (int i = 0; i < values.Length; i++)
            {
                int offset = i * size;
                switch (vr)
                {
                    case "US": case "OW": values[i] = BitConverter.ToUInt16(Data, offset); break;
                    case "SS": values[i] = BitConverter.ToInt16(Data, offset); break;
                    case "UL": case "OL": values[i] = BitConverter.ToUInt32(Data, offset); break;
                    case "SL": values[i] = BitConverter.ToInt32(Data, offset); break;
                    case "FL": case "OF": values[i] = BitConverter.ToSingle(Data, offset); break;
                    case "FD": case "OD": values[i] = BitConverter.ToDouble(Data, offset); break;
                    case "SV": values[i] = BitConverter.ToInt64(Data, offset); break;
                    case "UV": values[i] = BitConverter.ToUInt64(Data, offset); break;
                    // AT values come out as eight-digit hexadecimal strings in this stub, whereas
                    // fo-dicom's DicomAttributeTag gives DicomTag values.
                    case "AT": values[i] = BitConverter.ToUInt16(Data, offset).ToString("X4") + BitConverter.ToUInt16(Data, offset + 2).ToString("X4"); break;
                    default: values[i] = Data[offset]; break;
                }
            }
            return values;
        }
    }
}
