// Stand-in for the DICOM library's IByteBuffer (fo-dicom 4.x shape): a block of bytes, e.g. one frame of pixel data.
namespace Dicom.IO.Buffer
{
    /// <summary>A block of bytes.</summary>
    public interface IByteBuffer
    {
        /// <summary>The bytes.</summary>
        byte[] Data { get; }

        /// <summary>The number of bytes.</summary>
        uint Size { get; }
    }
}
