// Stand-in for the DICOM library's DicomFileMetaInformation (fo-dicom 4.x shape): the group 0002 of a Part 10 file.
namespace Dicom
{
    /// <summary>The file meta information (group 0002).</summary>
    public class DicomFileMetaInformation : DicomDataset
    {
        /// <summary>The transfer syntax of the data set, (0002,0010).</summary>
        public DicomTransferSyntax TransferSyntax => DicomTransferSyntax.Parse(GetString(DicomTag.TransferSyntaxUID));

        /// <summary>(0002,0002), or null when absent.</summary>
        public DicomUID MediaStorageSOPClassUID => GetUID(DicomTag.MediaStorageSOPClassUID);

        /// <summary>(0002,0003), or null when absent.</summary>
        public DicomUID MediaStorageSOPInstanceUID => GetUID(DicomTag.MediaStorageSOPInstanceUID);

        private DicomUID GetUID(DicomTag _tag)
        {
            return TryGetString(_tag, out string uid) ? new DicomUID(uid) : null;
        }
    }
}
