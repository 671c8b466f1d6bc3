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
        // EF writes "[flag] = 1", "[flag] <> 1" and "0 = [flag]" for boolean columns, which PostgreSQL
        // has no operators for.
        private const string Preparation = @"
DROP SCHEMA IF EXISTS dbo CASCADE;
CREATE SCHEMA dbo;
CREATE OR REPLACE FUNCTION public.standin_boolean_eq_integer(boolean, integer) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
CREATE OR REPLACE FUNCTION public.standin_boolean_ne_integer(boolean, integer) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
CREATE OR REPLACE FUNCTION public.standin_integer_eq_boolean(integer, boolean) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) = $2';
CREATE OR REPLACE FUNCTION public.standin_integer_ne_boolean(integer, boolean) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) <> $2';
DO $$ DECLARE o text[]; BEGIN
    FOREACH o SLICE 1 IN ARRAY ARRAY[['=', 'boolean', 'eq', 'integer'], ['<>', 'boolean', 'ne', 'integer'],
                                     ['=', 'integer', 'eq', 'boolean'], ['<>', 'integer', 'ne', 'boolean']] LOOP
        IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = o[1] AND oprleft = o[2]::regtype AND oprright = o[4]::regtype) THEN
            EXECUTE format('CREATE OPERATOR public.%s (LEFTARG = %s, RIGHTARG = %s, FUNCTION = public.standin_%s_%s_%s)',
                o[1], o[2], o[4], o[2], o[3], o[4]);
        END IF;
    END LOOP;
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
