// Stand-in for the DICOM library's DicomCodecParams (fo-dicom 4.x shape): codec settings.
namespace Dicom.Imaging.Codec
{
    /// <summary>Settings of a codec.</summary>
    public class DicomCodecParams
    {
    }
}
