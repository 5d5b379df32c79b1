namespace Pop
{
    /// <summary>
    /// Counts of the files a loading has read and skipped.
    /// </summary>
    public interface ILoadingInformations
    {
        /// <summary>
        /// DICOM files read.
        /// </summary>
        int FilesRead { get; }

        /// <summary>
        /// Files skipped: not DICOM or not readable.
        /// </summary>
        int FilesSkipped { get; }

        void AddFileRead();

        void AddFileSkipped();
    }
}
