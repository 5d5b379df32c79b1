/*
 * Read-only wrapper around one FolderInfo, set once by the constructor.
 */
namespace BL
{
    public class UselessFolderRecordElement
    {
        public UselessFolderRecordElement(BLCommon.FolderInfo _folder_info)
        {
            FolderInfo = _folder_info;
        }

        public BLCommon.FolderInfo FolderInfo
        {
            get;
        }
    }
}
