using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization;

namespace Shared.Storage.PostgreSql.DatabaseInitialization
{
    /// <summary>
    /// Supplies update transactions for one PostgreSQL database, which is identified by its
    /// connection string.
    /// </summary>
    public class PostgreSqlDatabaseUpdateProvider : IDatabaseUpdaterProvider
    {
        private readonly PostgreSqlDatabase _database;

        public string DatabaseName { get; }

        public PostgreSqlDatabaseUpdateProvider(PostgreSqlDatabaseProvider databaseProvider, string connectionString)
        {
            // Each update transaction runs on its own unpooled connection, which is disposed when
            // it is released, so schema updates never share pooled connections.
            _database = databaseProvider.GetNonConnectionPooledDatabase(connectionString);
            // The display name is worked out once here; it is used only as a label.
            DatabaseName = CreateDatabaseName(connectionString);
        }

        public async Task<IDatabaseTransaction> StartUpdateAsync(CancellationToken cancellationToken)
        {
            return await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a "host, database" label, for example "db1, reports". Any parse failure gives a
        /// fixed placeholder, so the constructor never throws because of the label.
        /// </summary>
        private static string CreateDatabaseName(string connectionString)
        {
            try
            {
                var builder = new NpgsqlConnectionStringBuilder(connectionString);
                return $"{builder.Host}, {builder.Database}";
            }
            catch
            {
                return "(invalid connection string)";
            }
        }
    }
}
