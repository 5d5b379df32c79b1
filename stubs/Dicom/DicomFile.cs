// Stand-in for the DICOM library's DicomFile (fo-dicom 4.x shape): opens a Part 10 file.
using System;

namespace Dicom
{
    /// <summary>A DICOM Part 10 file: its meta information and data set.</summary>
    public class DicomFile
    {
        internal DicomFile(DicomFileMetaInformation _meta, DicomDataset _dataset)
        {
            FileMetaInfo = _meta;
            Dataset = _dataset;
        }

        /// <summary>The file meta information (group 0002).</summary>
        public DicomFileMetaInformation FileMetaInfo { get; }

        /// <summary>The data set.</summary>
        public DicomDataset Dataset { get; }

        /// <summary>Reads a file; throws DicomFileException when it is not DICOM or cannot be read.</summary>
        public static DicomFile Open(string _file_name)
        {
            try
            {
                return new DicomReader(System.IO.File.ReadAllBytes(_file_name)).ReadFile();
            }
            catch (DicomFileException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DicomFileException($"Cannot read DICOM file {_file_name}: {ex.Message}", ex);
            }
        }
    }
}
