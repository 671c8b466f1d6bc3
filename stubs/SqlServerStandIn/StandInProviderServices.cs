// Stand-in for SQL Server (stubs/): EF6 provider services that take the manifest and the SQL from
// EF's own SqlProviderServices and run each command on PostgreSQL.
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.SqlServer;
using Npgsql;

namespace SqlServerStandIn
{
    public sealed class StandInProviderServices : DbProviderServices
    {
        public static readonly StandInProviderServices Instance = new StandInProviderServices();

        private const string ManifestToken = "2008";

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var sqlCommand = SqlProviderServices.Instance.CreateCommandDefinition(providerManifest, commandTree).CreateCommand();
            return new StandInCommandDefinition(sqlCommand);
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return ManifestToken;
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return SqlProviderServices.Instance.GetProviderManifest(manifestToken);
        }

        /// <summary>
        /// Each command is a new NpgsqlCommand with the translated text and a copy of the SQL
        /// Server command's parameters.
        /// </summary>
        private sealed class StandInCommandDefinition : DbCommandDefinition
        {
            private readonly DbCommand _sqlCommand;
            private readonly string _commandText;

            public StandInCommandDefinition(DbCommand sqlCommand)
            {
                _sqlCommand = sqlCommand;
                _commandText = TSqlTranslator.Translate(sqlCommand.CommandText);
            }

            public override DbCommand CreateCommand()
            {
                var command = new NpgsqlCommand(_commandText) { CommandType = _sqlCommand.CommandType };
                foreach (DbParameter sqlParameter in _sqlCommand.Parameters)
                {
                    var parameter = new NpgsqlParameter { ParameterName = sqlParameter.ParameterName, Direction = sqlParameter.Direction };
                    // A DateTime's PostgreSQL type is left to Npgsql, which takes it from the value,
                    // so local times go to timestamp columns.
                    if (sqlParameter.DbType != DbType.DateTime && sqlParameter.DbType != DbType.DateTime2)
                    {
                        parameter.DbType = sqlParameter.DbType;
                    }
                    parameter.Value = sqlParameter.Value;
                    command.Parameters.Add(parameter);
                }
                return command;
            }
        }
    }
}
