/*
 * Produces small DICOM Part 10 files for the tests. Elements are kept sorted by their 32-bit tag,
 * so Encode writes them in ascending tag order, whatever order Add was called in. Save builds a
 * second writer for the group 0002 meta elements and encodes it with explicit VR and defined
 * lengths. It then encodes the data set in the form that was asked for. SQ values are nested
 * writers encoded recursively. Value turns the stored objects into bytes by VR and pads them to
 * even length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Dicom;

namespace BL.Tests
{
    /// <summary>
    /// Builds a data set and writes it as a DICOM Part 10 file (little endian, explicit or implicit VR).
    /// Text VRs take strings or numbers (joined by backslashes), US/SS/UL/SL/FL/FD numbers, OB/OW a byte[], SQ DicomWriter items.
    /// </summary>
    public class DicomWriter
    {
        /// <summary>
        /// These VRs take two reserved bytes and a 32-bit length in explicit VR; the check is a
        /// substring search over this list.
        /// </summary>
        private const string LongVRs = "OB OD OF OL OW SQ UC UN UR UT";
        /// <summary>
        /// Keyed by (group &lt;&lt; 16) | element, so (0010,0020) becomes 0x00100020 and the
        /// SortedDictionary yields elements in ascending tag order.
        /// </summary>
        private readonly SortedDictionary<uint, (string Vr, object[] Values)> mElements = new SortedDictionary<uint, (string, object[])>();

        /// <summary>Sets an element (replacing one with the same tag); returns this writer.</summary>
        public DicomWriter Add(DicomTag _tag, string _vr, params object[] _values)
        {
            mElements[((uint)_tag.Group << 16) | _tag.Element] = (_vr, _values);
            return this;
        }

        /// <summary>Writes preamble, DICM, group 0002 and the data set; SQ and items get undefined lengths when asked.</summary>
        public void Save(string _path, bool _explicit_vr = true, bool _undefined_lengths = false)
        {
            // This transfer syntax UID must match the encoding chosen for the data set by
            // _explicit_vr.
            string syntax = _explicit_vr ? "1.2.840.10008.1.2.1" : "1.2.840.10008.1.2";
            // Text reads SOPClassUID and SOPInstanceUID from this writer, so both must have been
            // added before Save, or a KeyNotFoundException is thrown.
            var meta = new DicomWriter()
                .Add(new DicomTag(2, 1), "OB", new byte[] { 0, 1 })
                .Add(DicomTag.MediaStorageSOPClassUID, "UI", Text(DicomTag.SOPClassUID))
                .Add(DicomTag.MediaStorageSOPInstanceUID, "UI", Text(DicomTag.SOPInstanceUID))
                .Add(DicomTag.TransferSyntaxUID, "UI", syntax)
                .Add(new DicomTag(2, 0x12), "UI", "1.2.3.4.5.6.7");
            // Group 0002 is always explicit VR little endian with defined lengths, whatever the
            // data set uses.
            byte[] meta_bytes = meta.Encode(true, false);
            var stream = new MemoryStream();
            // A 128-byte zero preamble followed by "DICM" is the Part 10 file header.
            stream.Write(new byte[128]);
            stream.Write(Encoding.ASCII.GetBytes("DICM"));
            // The group length element (0002,0000) counts the bytes of the meta elements after it,
            // which is why they are encoded first.
            stream.Write(Element(0x00020000, "UL", BitConverter.GetBytes((uint)meta_bytes.Length), true));
            stream.Write(meta_bytes);
            stream.Write(Encode(_explicit_vr, _undefined_lengths));
            File.WriteAllBytes(_path, stream.ToArray());
        }

        /// <summary>Little-endian pixel data of 8, 16 or 32 bits per value: _value(frame, row, col), frames then rows then columns.</summary>
        public static byte[] Pixels(int _frames, int _rows, int _cols, int _bits, Func<int, int, int, long> _value)
        {
            // _bits must be 8, 16 or 32. For example, 2 frames of 3 by 4 values at 16 bits give
            // 2*3*4*2 = 48 bytes.
            int bytes = _bits / 8;
            var data = new byte[_frames * _rows * _cols * bytes];
            for (int f = 0, i = 0; f < _frames; f++)
                for (int r = 0; r < _rows; r++)
                    for (int c = 0; c < _cols; c++, i += bytes)
                        Array.Copy(BitConverter.GetBytes(_value(f, r, c)), 0, data, i, bytes);
            return data;
        }

        private string Text(DicomTag _tag)
        {
            return (string)mElements[((uint)_tag.Group << 16) | _tag.Element].Values[0];
        }

        private byte[] Encode(bool _explicit_vr, bool _undefined)
        {
            var stream = new MemoryStream();
            foreach (var (tag, (vr, values)) in mElements)
            {
                if (vr != "SQ")
                {
                    stream.Write(Element(tag, vr, Value(vr, values), _explicit_vr));
                    continue;
                }
                var items = new MemoryStream();
                // Every value of an SQ element must be a DicomWriter; the foreach cast throws for
                // anything else.
                foreach (DicomWriter item in values)
                {
                    byte[] body = item.Encode(_explicit_vr, _undefined);
                    // Item tags (FFFE,E000) never carry a VR, even in explicit VR. With undefined
                    // lengths, the length is FFFFFFFF and an item delimitation (FFFE,E00D) of
                    // length 0 follows the body.
                    items.Write(Element(0xFFFEE000, null, body, false, _undefined));
                    if (_undefined)
                        items.Write(Element(0xFFFEE00D, null, new byte[0], false));
                }
                // A sequence delimitation (FFFE,E0DD) closes a sequence of undefined length.
                if (_undefined)
                    items.Write(Element(0xFFFEE0DD, null, new byte[0], false));
                stream.Write(Element(tag, vr, items.ToArray(), _explicit_vr, _undefined));
            }
            return stream.ToArray();
        }

        private static byte[] Element(uint _tag, string _vr, byte[] _value, bool _explicit_vr, bool _undefined = false)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // BinaryWriter always writes little endian: the group and then the element, each as 16
            // bits.
            writer.Write((ushort)(_tag >> 16));
            writer.Write((ushort)_tag);
            // With an undefined length, the body is still written after FFFFFFFF; the delimiters
            // written by Encode mark where it ends.
            uint length = _undefined ? 0xFFFFFFFF : (uint)_value.Length;
            // Implicit VR, and items and delimiters (null VR), get no VR bytes and a 32-bit
            // length.
            if (_explicit_vr && _vr != null)
            {
                writer.Write(Encoding.ASCII.GetBytes(_vr));
                if (LongVRs.Contains(_vr))
                {
                    writer.Write((ushort)0);
                    writer.Write(length);
                }
                else
                    writer.Write((ushort)length);
            }
            else
                writer.Write(length);
            writer.Write(_value);
            return stream.ToArray();
        }

        private static byte[] Value(string _vr, object[] _values)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // A single byte[] is written as it stands, whatever the VR, as for OB or OW pixel
            // data.
            if (_values.Length == 1 && _values[0] is byte[] raw)
                writer.Write(raw);
            else if (_vr == "US" || _vr == "SS" || _vr == "UL" || _vr == "SL" || _vr == "FL" || _vr == "FD")
            {
                foreach (object v in _values)
                {
                    // Every number passes through double and is then cast to the VR's width; for
                    // example, US 512 is written as 00 02.
                    double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    switch (_vr)
                    {
                        case "US": writer.Write((ushort)d); break;
                        case "SS": writer.Write((short)d); break;
                        case "UL": writer.Write((uint)d); break;
                        case "SL": writer.Write((int)d); break;
                        case "FL": writer.Write((float)d); break;
                        default: writer.Write(d); break;
                    }
                }
            }
            else
                writer.Write(Encoding.UTF8.GetBytes(string.Join("\\", _values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))));
            // DICOM values must have even length: UI and OB/OW-style values are padded with a zero
            // byte, others with a space, so "1.2.3" becomes "1.2.3" plus a zero byte.
            if (stream.Length % 2 == 1)
                writer.Write((byte)(_vr == "UI" || _vr[0] == 'O' ? 0 : ' '));
            return stream.ToArray();
        }
    }
}
