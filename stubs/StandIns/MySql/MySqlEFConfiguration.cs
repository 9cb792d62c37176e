// Stand-in for MySql.Data.Entity (MySql.Data.EntityFramework), the Entity Framework 6 provider for
// MySQL, which the package registry does not serve. It registers MySql.Data's own client with
// EF6 and gives EF what the program's contexts need: a provider manifest, SQL for their queries
// and saves, and the creation of the database and its tables. The wire is MySql.Data's.
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using MySql.Data.MySqlClient;

namespace MySql.Data.Entity
{
    public class MySqlEFConfiguration : DbConfiguration
    {
        public const string ProviderInvariantName = "MySql.Data.MySqlClient";

        public MySqlEFConfiguration()
        {
            SetProviderFactory(ProviderInvariantName, MySqlClientFactory.Instance);
            SetProviderServices(ProviderInvariantName, MySqlProviderServices.Instance);
            SetDefaultConnectionFactory(new MySqlConnectionFactory());
        }
    }

    /// <summary>
    /// Opens a MySqlConnection for a context that is given a connection string.
    /// </summary>
    public class MySqlConnectionFactory : IDbConnectionFactory
    {
        public DbConnection CreateConnection(string nameOrConnectionString)
        {
            return new MySqlConnection(nameOrConnectionString);
        }
    }

    public class MySqlProviderServices : DbProviderServices
    {
        public static readonly MySqlProviderServices Instance = new MySqlProviderServices();

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var command = new MySqlCommand();
            foreach (var parameter in commandTree.Parameters)
            {
                command.Parameters.Add(new MySqlParameter { ParameterName = parameter.Key, DbType = MySqlSqlGenerator.DbTypeOf(parameter.Value) });
            }
            command.CommandText = new MySqlSqlGenerator(command).Generate(commandTree);
            return CreateCommandDefinition(command);
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return MySqlProviderManifest.Token;
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return new MySqlProviderManifest();
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var builder = new MySqlConnectionStringBuilder(connection.ConnectionString);
            using (var server = OpenServer(builder))
            using (var command = new MySqlCommand("SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @name", server))
            {
                command.Parameters.AddWithValue("@name", builder.Database);
                return System.Convert.ToInt64(command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Creates the database when it is missing, then each table of the model that is missing.
        /// </summary>
        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var builder = new MySqlConnectionStringBuilder(connection.ConnectionString);
            using (var server = OpenServer(builder))
            {
                Execute(server, "CREATE DATABASE IF NOT EXISTS " + MySqlSqlGenerator.Quote(builder.Database) + " CHARACTER SET utf8mb4");
            }
            using (var database = new MySqlConnection(connection.ConnectionString))
            {
                database.Open();
                Execute(database, DbCreateDatabaseScript(null, storeItemCollection));
            }
        }

        protected override string DbCreateDatabaseScript(string providerManifestToken, StoreItemCollection storeItemCollection)
        {
            return MySqlSqlGenerator.CreateTablesScript(storeItemCollection);
        }

        /// <summary>
        /// A connection to the server alone, for the statements about the database itself.
        /// </summary>
        private static MySqlConnection OpenServer(MySqlConnectionStringBuilder builder)
        {
            var serverBuilder = new MySqlConnectionStringBuilder(builder.ConnectionString) { Database = "" };
            var server = new MySqlConnection(serverBuilder.ConnectionString);
            server.Open();
            return server;
        }

        private static void Execute(MySqlConnection connection, string sql)
        {
            using (var command = new MySqlCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
