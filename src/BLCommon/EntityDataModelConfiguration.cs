using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;

namespace BLCommon
{
    /// <summary>
    /// Registers the SQL Server provider for Entity Framework in code, as .NET reads no app.config
    /// for it. rtmedes_dbEntities names this class, so it is in force before the first context.
    /// </summary>
    public class EntityDataModelConfiguration : DbConfiguration
    {
        /// <summary>
        /// Sets the ADO.NET factory and the EF provider services for "System.Data.SqlClient".
        /// </summary>
        public EntityDataModelConfiguration()
        {
            SetProviderFactory("System.Data.SqlClient", SqlClientFactory.Instance);
            SetProviderServices("System.Data.SqlClient", SqlProviderServices.Instance);
        }
    }
}
