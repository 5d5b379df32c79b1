// Stand-in for the DICOM library's MemoryByteBuffer (fo-dicom 4.x shape): a byte buffer held in memory.
namespace Dicom.IO.Buffer
{
    /// <summary>A byte buffer over an array.</summary>
    public class MemoryByteBuffer : IByteBuffer
    {
        /// <summary>Wraps the array (not copied).</summary>
        public MemoryByteBuffer(byte[] _data)
        {
            Data = _data;
        }

        /// <summary>The bytes.</summary>
        public byte[] Data { get; }

        /// <summary>The number of bytes.</summary>
        public uint Size => (uint)Data.Length;
    }
}
