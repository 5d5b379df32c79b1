// Stand-in for the DICOM library's DicomFileException (fo-dicom 4.x shape): a file that is not DICOM or cannot be read.
using System;

namespace Dicom
{
    /// <summary>Thrown when a file is not a DICOM Part 10 file or cannot be read.</summary>
    public class DicomFileException : DicomException
    {
        /// <summary>Creates the exception with a message and the cause.</summary>
        public DicomFileException(string _message, Exception _inner = null)
            : base(_message, _inner)
        {
        }
    }
}
