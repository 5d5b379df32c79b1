// Part of the stand-in for the DICOM library: the Part 10 parser behind DicomFile.Open (little endian, explicit or implicit VR).
using System;
using System.Text;

namespace Dicom
{
    /// <summary>Parses a Part 10 file held in memory.</summary>
    internal sealed class DicomReader
    {
        private const uint Undefined = 0xFFFFFFFF;
        private readonly byte[] mData;
        private int mPos;

        internal DicomReader(byte[] _data)
        {
            mData = _data;
        }

        /// <summary>Preamble and "DICM", group 0002 in explicit VR LE, then the data set in the syntax (0002,0010) names.</summary>
        internal DicomFile ReadFile()
        {
            if (mData.Length < 132 || Encoding.ASCII.GetString(mData, 128, 4) != "DICM")
                throw new DicomFileException("Not a DICOM Part 10 file (no DICM prefix)");
            mPos = 132;
            var meta = new DicomFileMetaInformation();
            while (mPos + 8 <= mData.Length && BitConverter.ToUInt16(mData, mPos) == 0x0002)
                meta.AddOrUpdate(ReadItem(DicomTransferSyntax.ExplicitVRLittleEndian, null));
            DicomTransferSyntax syntax = meta.Contains(DicomTag.TransferSyntaxUID) ? meta.TransferSyntax : DicomTransferSyntax.ExplicitVRLittleEndian;
            // fo-dicom reads explicit VR big endian and deflated data sets; this stub rejects both
            // with a DicomFileException.
            if (syntax == DicomTransferSyntax.ExplicitVRBigEndian || syntax == DicomTransferSyntax.DeflatedExplicitVRLittleEndian)
                throw new DicomFileException("Transfer syntax not supported: " + syntax);
            DicomDataset dataset = ReadDataset(mData.Length, syntax, Encoding.Latin1);
            return new DicomFile(meta, dataset);
        }

        // Reads elements up to _end or an item delimitation.
        private DicomDataset ReadDataset(long _end, DicomTransferSyntax _syntax, Encoding _encoding)
        {
            var dataset = new DicomDataset { InternalTransferSyntax = _syntax };
            while (mPos < _end && mPos + 8 <= mData.Length)
            {
                if (U16(mPos) == 0xFFFE && U16(mPos + 2) == 0xE00D)
                {
                    mPos += 8;
                    break;
                }
                DicomItem item = ReadItem(_syntax, _encoding);
                // Only ISO_IR 192 gives UTF-8 here and every other value gives Latin-1, while
                // fo-dicom supports the other defined character sets too.
                if (item.Tag == DicomTag.SpecificCharacterSet)
                    _encoding = ((DicomElement)item).Text.Contains("ISO_IR 192") ? Encoding.UTF8 : Encoding.Latin1;
                dataset.AddOrUpdate(item);
            }
            return dataset;
        }

        private DicomItem ReadItem(DicomTransferSyntax _syntax, Encoding _encoding)
        {
            var tag = new DicomTag(U16(mPos), U16(mPos + 2));
            mPos += 4;
            string vr;
            uint length;
            if (_syntax.IsExplicitVR)
            {
                vr = Encoding.ASCII.GetString(mData, mPos, 2);
                if (DicomVR.Get(vr).HasLongLength)
                {
                    length = BitConverter.ToUInt32(mData, mPos + 4);
                    mPos += 8;
                }
                else
                {
                    length = U16(mPos + 2);
                    mPos += 4;
                }
            }
            else
            {
                length = BitConverter.ToUInt32(mData, mPos);
                mPos += 4;
                // Tags not declared in DicomTag become UN here, or SQ when their length is
                // undefined; fo-dicom takes the VR from its full data dictionary.
                vr = DicomTag.KnownVR(tag.Group, tag.Element) ?? (length == Undefined ? "SQ" : "UN");
            }
            if (vr == "SQ" || (vr == "UN" && length == Undefined))
                // An undefined-length UN is a sequence in implicit VR little endian.
                return ReadSequence(tag, length, vr == "SQ" ? _syntax : DicomTransferSyntax.ImplicitVRLittleEndian, _encoding);
            if (length == Undefined)
            {
                // Encapsulated pixel data: fragments up to the sequence delimitation; they are not decoded, so not kept.
                while (mPos + 8 <= mData.Length)
                {
                    ushort element = U16(mPos + 2);
                    uint fragment = BitConverter.ToUInt32(mData, mPos + 4);
                    mPos += 8;
                    if (element == 0xE0DD)
                        break;
                    mPos += (int)fragment;
                }
                return new DicomElement(tag, DicomVR.Get(vr), new byte[0], _encoding);
            }
            if (mPos + length > mData.Length)
                throw new DicomFileException($"Element {tag} runs past the end of the file");
            var data = new byte[length];
            Array.Copy(mData, mPos, data, 0, length);
            mPos += (int)length;
            return new DicomElement(tag, DicomVR.Get(vr), data, _encoding);
        }

        private DicomSequence ReadSequence(DicomTag _tag, uint _length, DicomTransferSyntax _syntax, Encoding _encoding)
        {
            var sequence = new DicomSequence(_tag);
            long end = _length == Undefined ? long.MaxValue : mPos + (long)_length;
            while (mPos < end && mPos + 8 <= mData.Length)
            {
                ushort group = U16(mPos), element = U16(mPos + 2);
                uint length = BitConverter.ToUInt32(mData, mPos + 4);
                mPos += 8;
                if (group == 0xFFFE && element == 0xE0DD)
                    break;
                if (group != 0xFFFE || element != 0xE000)
                    throw new DicomFileException($"Item expected in sequence {_tag}");
                sequence.Items.Add(ReadDataset(length == Undefined ? long.MaxValue : mPos + (long)length, _syntax, _encoding));
            }
            return sequence;
        }

        private ushort U16(int _pos)
        {
            return BitConverter.ToUInt16(mData, _pos);
        }
    }
}
