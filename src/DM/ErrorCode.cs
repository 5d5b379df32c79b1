/*
 * Lists result codes for frame and image access; aliases share one value, so a switch cannot have
 * case labels for both a name and its alias.
 */
namespace DM
{
    /// <summary>
    /// Result codes of frame and image access.
    /// </summary>
    public enum ErrorCode
    {
        None,
        /// <summary>
        /// NONE, NoError and EOK all equal None.
        /// </summary>
        NONE = None,
        NoError = None,
        EOK = None,
        NoData,
        CoordinateSystemNotFound,
        FrameNotFound,
        FrameUnhavailable = FrameNotFound,
        EFrameNotAvailable = FrameNotFound,
        ENullArgument,
        EDataProviderNotSet,
        ECollectionResizeWithSelectedValueFailed,
        GEN_INVALID_INPUT,
        NotEnoughMemory,
        DicomCodecException,
        DicomFileException,
        UNKNOWN_ERROR,
        FILE_NO_VOLUME,
    }
}
