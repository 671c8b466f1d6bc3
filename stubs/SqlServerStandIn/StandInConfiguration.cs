// Stand-in for SQL Server (stubs/): SQL Server can't be had here, so the EF6 provider of the
// invariant name System.Data.SqlClient is replaced by one that runs EF's own SQL Server SQL on
// PostgreSQL through Npgsql. The host (the tests, the example) registers this configuration.
using System.Data.Entity;
using Npgsql;

namespace SqlServerStandIn
{
    /// <summary>
    /// Registers the stand-in under System.Data.SqlClient, the provider that the model's SSDL
    /// names; "provider connection string" is then an Npgsql connection string.
    /// </summary>
    public class StandInConfiguration : DbConfiguration
    {
        public const string ProviderInvariantName = "System.Data.SqlClient";

        public StandInConfiguration()
        {
            SetProviderFactory(ProviderInvariantName, NpgsqlFactory.Instance);
            SetProviderServices(ProviderInvariantName, StandInProviderServices.Instance);
        }
    }
}
