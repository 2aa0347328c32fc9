using System.Data;
using System.Data.SQLite;
using CyveTor.Server.Migrator.Infrastructure.Settings;

namespace CyveTor.Server.Migrator.Migration.Source.SQLite
{
    /// <summary>
    /// Opens connections to a SQLite source database using the connectionString setting.
    /// </summary>
    public class SQLiteSourceDatabaseProvider : ISourceDatabaseProvider
    {
        private readonly string _connectionString;

        public SQLiteSourceDatabaseProvider(DynamicSettings settings)
        {
            _connectionString = settings.Get<string>("connectionString");
        }

        public IDbConnection OpenConnection()
        {
            var connection = new SQLiteConnection
            {
                ConnectionString = _connectionString,
            };

            // A failed Open disposes the connection before rethrowing; on success the caller owns
            // the connection and must dispose it.
            try
            {
                connection.Open();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }
    }
}
