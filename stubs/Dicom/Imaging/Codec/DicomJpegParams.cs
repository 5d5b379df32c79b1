// Stand-in for the DICOM library's DicomJpegParams (fo-dicom 4.x shape): JPEG codec settings.
namespace Dicom.Imaging.Codec
{
    /// <summary>Settings of the JPEG codec.</summary>
    public class DicomJpegParams : DicomCodecParams
    {
        /// <summary>True to convert YBR to RGB when decoding.</summary>
        public bool ConvertColorspaceToRGB { get; set; }
    }
}
