// Stand-in for the DICOM library's DicomTranscoder (fo-dicom 4.x shape): this stand-in has no codecs, so compressed frames decode to nothing.
using Dicom.IO.Buffer;

namespace Dicom.Imaging.Codec
{
    /// <summary>Converts pixel data between transfer syntaxes; only native (uncompressed) data are read.</summary>
    public class DicomTranscoder
    {
        /// <summary>Transcodes from _input_syntax to _output_syntax.</summary>
        public DicomTranscoder(DicomTransferSyntax _input_syntax, DicomTransferSyntax _output_syntax,
            DicomCodecParams _input_params = null, DicomCodecParams _output_params = null)
        {
            InputSyntax = _input_syntax;
            OutputSyntax = _output_syntax;
        }

        /// <summary>The syntax read.</summary>
        public DicomTransferSyntax InputSyntax { get; }

        /// <summary>The syntax written.</summary>
        public DicomTransferSyntax OutputSyntax { get; }

        /// <summary>The native bytes of a frame; an empty buffer for encapsulated data (no codec here).</summary>
        public IByteBuffer DecodeFrame(DicomDataset _dataset, int _frame)
        {
            if (_dataset.InternalTransferSyntax.IsEncapsulated)
                return new MemoryByteBuffer(new byte[0]);
            return DicomPixelData.Create(_dataset).GetFrame(_frame) ?? new MemoryByteBuffer(new byte[0]);
        }
    }
}
