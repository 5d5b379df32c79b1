// Stand-in for the SqlLocalDbApi class of the "System.Data.SqlLocalDb" library (version 1), which
// drives SQL Server Express LocalDB, a Windows server program. No package registry serves that
// library and LocalDB does not run here.

namespace System.Data.SqlLocalDb
{
    /// <summary>
    /// Creates and stops LocalDB instances; here there is no LocalDB.
    /// </summary>
    public static class SqlLocalDbApi
    {
        /// <summary>
        /// Always throws PlatformNotSupportedException: no LocalDB instance can be created here.
        /// </summary>
        public static void CreateInstance(string _instance_name)
        {
            throw new PlatformNotSupportedException("SQL Server LocalDB is not available on this platform; instance '" + _instance_name + "' was not created.");
        }

        /// <summary>
        /// Does nothing: as no instance can be created here, none is running to stop.
        /// </summary>
        public static void StopInstance(string _instance_name)
        {
        }
    }
}
