// Stand-in for the DICOM library's DicomImagingException (fo-dicom 4.x shape): an image that cannot be rendered.
namespace Dicom.Imaging
{
    /// <summary>Thrown when pixel data cannot be rendered.</summary>
    public class DicomImagingException : DicomException
    {
        /// <summary>Creates the exception with a formatted message.</summary>
        public DicomImagingException(string _format, params object[] _args)
            : base(string.Format(_format, _args))
        {
        }
    }
}
