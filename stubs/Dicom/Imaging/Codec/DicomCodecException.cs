// Stand-in for the DICOM library's DicomCodecException (fo-dicom 4.x shape): a codec failure.
namespace Dicom.Imaging.Codec
{
    /// <summary>Thrown when pixel data cannot be encoded or decoded.</summary>
    public class DicomCodecException : DicomException
    {
        /// <summary>Creates the exception with a message.</summary>
        public DicomCodecException(string _message)
            : base(_message)
        {
        }
    }
}
