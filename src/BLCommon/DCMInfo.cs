namespace BLCommon
{
    /// <summary>
    /// The DICOM identity and content of a loaded object, as stored in the Objects table.
    /// </summary>
    public struct DCMInfo
    {
        /// <summary>
        /// SOP Class UID (0008,0016).
        /// </summary>
        public string sop_class_uid;

        /// <summary>
        /// SOP Instance UID (0008,0018).
        /// </summary>
        public string sop_instance_uid;

        /// <summary>
        /// Modality (0008,0060), e.g. CT, RTPLAN.
        /// </summary>
        public string modality;

        /// <summary>
        /// The object's data set as XML (column Objects.Data).
        /// </summary>
        public string xml_data;
    }
}
