// Stand-in for SQL Server (stubs/): prepares the PostgreSQL database that stands for the SQL Server
// one and runs the model's T-SQL schema script on it.
using System.Configuration;
using System.Data.Entity.Core.EntityClient;
using System.IO;
using Npgsql;

namespace SqlServerStandIn
{
    public static class StandInDatabase
    {
        // EF writes "[flag] = 1" for boolean columns, which PostgreSQL has no operator for.
        private const string Preparation = @"
DROP SCHEMA IF EXISTS dbo CASCADE;
CREATE SCHEMA dbo;
CREATE OR REPLACE FUNCTION public.standin_boolean_eq_integer(boolean, integer) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
DO $$ BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '=' AND oprleft = 'boolean'::regtype AND oprright = 'integer'::regtype) THEN
        CREATE OPERATOR public.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = public.standin_boolean_eq_integer);
    END IF;
END $$;";

        /// <summary>
        /// Empties the database that the named entity connection string points at, then runs the
        /// T-SQL script at scriptPath on it.
        /// </summary>
        public static void Prepare(string connectionStringName, string scriptPath)
        {
            var entityConnectionString = ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;
            var builder = new EntityConnectionStringBuilder(entityConnectionString);
            using (var connection = new NpgsqlConnection(builder.ProviderConnectionString))
            {
                connection.Open();
                foreach (var sql in new[] { Preparation, TSqlTranslator.Translate(File.ReadAllText(scriptPath)) })
                {
                    using (var command = new NpgsqlCommand(sql, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
