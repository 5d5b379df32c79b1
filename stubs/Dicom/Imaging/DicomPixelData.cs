// Stand-in for the DICOM library's DicomPixelData (fo-dicom 4.x shape): the pixel module of a data set and its native frames.
using System;
using System.Globalization;
using System.Text;
using Dicom.IO.Buffer;

namespace Dicom.Imaging
{
    /// <summary>The pixel data of a data set: geometry, bit depth and frames (native, uncompressed).</summary>
    public class DicomPixelData
    {
        private DicomPixelData(DicomDataset _dataset)
        {
            Dataset = _dataset;
        }

        /// <summary>The data set.</summary>
        public DicomDataset Dataset { get; }

        /// <summary>Columns.</summary>
        public int Width => Dataset.GetSingleValueOrDefault(DicomTag.Columns, 0);

        /// <summary>Rows.</summary>
        public int Height => Dataset.GetSingleValueOrDefault(DicomTag.Rows, 0);

        /// <summary>Number of frames (1 when the tag is absent).</summary>
        public int NumberOfFrames => Dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1);

        /// <summary>Samples per pixel (1 when absent).</summary>
        public ushort SamplesPerPixel => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.SamplesPerPixel, 1);

        /// <summary>Planar configuration (0: samples interleaved, 1: by plane).</summary>
        public int PlanarConfiguration => Dataset.GetSingleValueOrDefault(DicomTag.PlanarConfiguration, 0);

        /// <summary>Bits allocated, stored, high bit and sign.</summary>
        public BitDepth BitDepth => BitDepth.FromDataset(Dataset);

        /// <summary>Bits per sample in the data.</summary>
        public int BitsAllocated => BitDepth.BitsAllocated;

        /// <summary>The photometric interpretation, or null when the tag is absent; setting it writes the tag.</summary>
        public PhotometricInterpretation PhotometricInterpretation
        {
            get
            {
                return Dataset.TryGetString(DicomTag.PhotometricInterpretation, out string value) && value.Length > 0
                    ? PhotometricInterpretation.Parse(value) : null;
            }
            set
            {
                if (value == null)
                    Dataset.Remove(DicomTag.PhotometricInterpretation);
                else
                    Dataset.AddOrUpdate(new DicomElement(DicomTag.PhotometricInterpretation, DicomVR.Get("CS"), Encoding.ASCII.GetBytes(value.Value), null));
            }
        }

        /// <summary>Bytes of one frame.</summary>
        public int FrameSize => Width * Height * SamplesPerPixel * ((BitsAllocated + 7) / 8);

        /// <summary>The pixel data of a data set; with _new_pixel_data the old pixel data are dropped and frames are added with AddFrame.</summary>
        public static DicomPixelData Create(DicomDataset _dataset, bool _new_pixel_data = false)
        {
            if (_new_pixel_data)
            {
                _dataset.AddOrUpdate(new DicomElement(DicomTag.PixelData, DicomVR.Get("OW"), new byte[0], null));
                _dataset.Remove(DicomTag.NumberOfFrames);
            }
            return new DicomPixelData(_dataset);
        }

        /// <summary>Appends a frame to the pixel data (a null or empty buffer adds nothing).</summary>
        public void AddFrame(IByteBuffer _buffer)
        {
            if (_buffer == null || _buffer.Size == 0)
                return;
            byte[] old = (Dataset.Find(DicomTag.PixelData) as DicomElement)?.Data ?? new byte[0];
            var data = new byte[old.Length + _buffer.Size];
            Array.Copy(old, data, old.Length);
            Array.Copy(_buffer.Data, 0, data, old.Length, _buffer.Size);
            Dataset.AddOrUpdate(new DicomElement(DicomTag.PixelData, DicomVR.Get(BitsAllocated > 8 ? "OW" : "OB"), data, null));
            string frames = (data.Length / Math.Max(1, FrameSize)).ToString(CultureInfo.InvariantCulture);
            Dataset.AddOrUpdate(new DicomElement(DicomTag.NumberOfFrames, DicomVR.Get("IS"), Encoding.ASCII.GetBytes(frames), null));
        }

        /// <summary>The bytes of a frame, or null when the data do not hold it (e.g. encapsulated data, which are not decoded).</summary>
        public IByteBuffer GetFrame(int _frame)
        {
            byte[] data = (Dataset.Find(DicomTag.PixelData) as DicomElement)?.Data;
            long size = FrameSize, offset = _frame * size;
            if (data == null || size == 0 || _frame < 0 || offset + size > data.Length)
                return null;
            var frame = new byte[size];
            Array.Copy(data, offset, frame, 0, size);
            return new MemoryByteBuffer(frame);
        }
    }
}
