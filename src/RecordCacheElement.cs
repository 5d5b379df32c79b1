/*
 * Read-only holder that ties one IDataCommon object to its FileProperties and an optional DCMInfo,
 * all fixed at construction.
 */
using DM;

namespace BL
{
    public class RecordCacheElement
    {
        public RecordCacheElement(IDataCommon _data_object, FileProperties _fileInfo, BLCommon.DCMInfo? _dcmInfo)
        {
            DataObject = _data_object;
            FileInfo = _fileInfo;
            DcmInfo = _dcmInfo;
        }

        public IDataCommon DataObject
        {
            get;
        }

        public FileProperties FileInfo
        {
            get;
        }

        public BLCommon.DCMInfo? DcmInfo
        {
            get;
        }
    }
}
