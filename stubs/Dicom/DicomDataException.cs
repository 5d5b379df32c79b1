// Stand-in for the DICOM library's DicomDataException (fo-dicom 4.x shape): a value that is absent or of another kind.
using System;

namespace Dicom
{
    /// <summary>Thrown when a data set lacks a tag or a value cannot be read as asked.</summary>
    public class DicomDataException : DicomException
    {
        /// <summary>Creates the exception with a message.</summary>
        public DicomDataException(string _message, Exception _inner = null)
            : base(_message, _inner)
        {
        }
    }
}
