namespace BLCommon
{
    /// <summary>
    /// The kind of a DICOM object, decided by its modality.
    /// </summary>
    public enum ObjectType
    {
        /// <summary>
        /// A modality the database keeps no details for.
        /// </summary>
        Unknown,
        /// <summary>
        /// An image of a series (CT, MR, PT, ...).
        /// </summary>
        Image,
        /// <summary>
        /// RTDOSE.
        /// </summary>
        Dose,
        /// <summary>
        /// RTPLAN.
        /// </summary>
        Plan,
        /// <summary>
        /// RTIMAGE.
        /// </summary>
        RTImage,
        /// <summary>
        /// RTSTRUCT.
        /// </summary>
        StructureSet,
        /// <summary>
        /// Same as StructureSet.
        /// </summary>
        Structure = StructureSet
    }
}
