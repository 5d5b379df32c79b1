// Stand-in for the DICOM library's DicomImage (fo-dicom 4.x shape): a file opened for its pixel data.
namespace Dicom.Imaging
{
    /// <summary>A DICOM image file: its data set and pixel data.</summary>
    public class DicomImage
    {
        /// <summary>Opens the file; throws DicomFileException when it is not DICOM. Frames are taken through PixelDataFactory.Create, so _frame only names the first frame to show.</summary>
        public DicomImage(string _file_name, int _frame = 0)
        {
            Dataset = DicomFile.Open(_file_name).Dataset;
            PixelData = DicomPixelData.Create(Dataset);
        }

        /// <summary>The data set.</summary>
        public DicomDataset Dataset { get; }

        /// <summary>The pixel data.</summary>
        public DicomPixelData PixelData { get; }
    }
}
