namespace BLCommon
{
    /// <summary>
    /// Hands out database contexts.
    /// </summary>
    public interface IDBContextProvider
    {
        /// <summary>
        /// A new context for writing (change detection and lazy loading on), or null while there
        /// is no database connection. The caller disposes it.
        /// </summary>
        rtmedes_dbEntities GetNewWriteDataContext();
    }
}
