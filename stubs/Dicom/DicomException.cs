// Stand-in for the DICOM library's DicomException (fo-dicom 4.x shape): the base of its exceptions.
using System;

namespace Dicom
{
    /// <summary>Base of the DICOM exceptions.</summary>
    public class DicomException : Exception
    {
        /// <summary>Creates the exception with a message.</summary>
        public DicomException(string _message, Exception _inner = null)
            : base(_message, _inner)
        {
        }
    }
}
