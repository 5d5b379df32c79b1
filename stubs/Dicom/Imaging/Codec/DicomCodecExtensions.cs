// Stand-in for the DICOM library's DicomCodecExtensions (fo-dicom 4.x shape): data set copies in another transfer syntax.
namespace Dicom.Imaging.Codec
{
    /// <summary>Transfer syntax changes of data sets.</summary>
    public static class DicomCodecExtensions
    {
        /// <summary>A copy in _syntax. Without codecs, encapsulated pixel data cannot become native: the copy then has none.</summary>
        public static DicomDataset Clone(this DicomDataset _dataset, DicomTransferSyntax _syntax, DicomCodecParams _params = null)
        {
            var copy = new DicomDataset { InternalTransferSyntax = _syntax };
            foreach (DicomItem item in _dataset)
                copy.AddOrUpdate(item);
            if (_dataset.InternalTransferSyntax.IsEncapsulated != _syntax.IsEncapsulated)
                copy.Remove(DicomTag.PixelData);
            return copy;
        }
    }
}
