// Stand-in for the DICOM library's BitDepth (fo-dicom 4.x shape): how stored pixel values are laid out and their range.
using System;

namespace Dicom.Imaging
{
    /// <summary>Bits allocated, stored, high bit and sign of the stored pixel values.</summary>
    public class BitDepth
    {
        /// <summary>Creates a bit depth.</summary>
        public BitDepth(int _bits_allocated, int _bits_stored, int _high_bit, bool _is_signed)
        {
            BitsAllocated = _bits_allocated;
            BitsStored = _bits_stored;
            HighBit = _high_bit;
            IsSigned = _is_signed;
        }

        /// <summary>Bits per sample in the data.</summary>
        public int BitsAllocated { get; }

        /// <summary>Bits that hold the value.</summary>
        public int BitsStored { get; }

        /// <summary>The highest bit of the value.</summary>
        public int HighBit { get; }

        /// <summary>True for two's complement values.</summary>
        public bool IsSigned { get; }

        /// <summary>The smallest stored value.</summary>
        public int MinimumValue => IsSigned ? (int)Math.Max(int.MinValue, -(1L << (BitsStored - 1))) : 0;

        /// <summary>The largest stored value (at most int.MaxValue).</summary>
        public int MaximumValue => (int)Math.Min(int.MaxValue, (IsSigned ? 1L << (BitsStored - 1) : 1L << BitsStored) - 1);

        /// <summary>The bit depth of a data set's pixel data.</summary>
        public static BitDepth FromDataset(DicomDataset _dataset)
        {
            int allocated = _dataset.GetSingleValueOrDefault(DicomTag.BitsAllocated, 16);
            int stored = _dataset.GetSingleValueOrDefault(DicomTag.BitsStored, allocated);
            return new BitDepth(allocated, stored, _dataset.GetSingleValueOrDefault(DicomTag.HighBit, stored - 1),
                _dataset.GetSingleValueOrDefault(DicomTag.PixelRepresentation, 0) == 1);
        }
    }
}
