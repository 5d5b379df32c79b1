namespace DM
{
    /// <summary>
    /// Creates data model objects for the business layer.
    /// </summary>
    public class DataFactory : IDataFactory
    {
        /// <summary>
        /// A new DVH of the ROI, NOT_EXIST.
        /// </summary>
        public IDVH CreateDVH(IROI _roi)
        {
            return new DVH(_roi);
        }
    }
}
