// Stand-in for the DICOM library's PaletteColorPipeline (fo-dicom 4.x shape): stored values through the data set's palette.
using Dicom.Imaging.LUT;

namespace Dicom.Imaging.Render
{
    /// <summary>The palette colour pipeline: (0028,1101..1103) descriptors and (0028,1201..1203) data.</summary>
    public class PaletteColorPipeline : IPipeline
    {
        /// <summary>Reads the palette of the pixel data's data set.</summary>
        public PaletteColorPipeline(DicomPixelData _pixel_data)
        {
            DicomDataset ds = _pixel_data.Dataset;
            int[] descriptor = ds.GetValues<int>(DicomTag.RedPaletteColorLookupTableDescriptor);
            int entries = descriptor[0] == 0 ? 65536 : descriptor[0];
            byte[] red = Channel(ds, DicomTag.RedPaletteColorLookupTableData, entries, descriptor[2]);
            byte[] green = Channel(ds, DicomTag.GreenPaletteColorLookupTableData, entries, descriptor[2]);
            byte[] blue = Channel(ds, DicomTag.BluePaletteColorLookupTableData, entries, descriptor[2]);
            var palette = new Color32[entries];
            for (int i = 0; i < entries; i++)
                palette[i] = new Color32(255, red[i], green[i], blue[i]);
            LUT = new PaletteColorLUT(descriptor[1], palette);
        }

        /// <summary>The palette table.</summary>
        public ILUT LUT { get; }

        // 16-bit entries keep their high byte; 8-bit entries are one per word, or two per word when the data are half as long.
        private static byte[] Channel(DicomDataset _ds, DicomTag _tag, int _entries, int _bits)
        {
            ushort[] words = _ds.GetValues<ushort>(_tag);
            var channel = new byte[_entries];
            bool packed = _bits == 8 && words.Length < _entries;
            for (int i = 0; i < _entries; i++)
            {
                int word = packed ? i / 2 : i;
                if (word < words.Length)
                    channel[i] = (byte)(_bits != 8 ? words[word] >> 8 : packed ? words[word] >> (8 * (i % 2)) : words[word]);
            }
            return channel;
        }
    }
}
