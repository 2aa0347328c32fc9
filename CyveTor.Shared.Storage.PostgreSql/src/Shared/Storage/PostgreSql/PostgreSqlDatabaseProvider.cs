/*
 * Hands out PostgreSqlDatabase instances by connection string, by default through a shared helper
 * that keeps one connection pool per connection string and wraps each pool in a database. The
 * constructor gives that helper two factories. One builds the Npgsql pool from a connection
 * string, and the other turns the pool's get and release methods into the database's delegates.
 * The class also maps Npgsql errors to the shared exception kinds and offers an unpooled database
 * for callers that need fresh connections.
 */
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Profiling;
using Npgsql;
using Shared.Storage.Databases.Sql;
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.PostgreSql
{
    public class PostgreSqlDatabaseProvider : ISqlDatabaseProvider, IDisposable
    {
        private readonly SqlDatabaseProviderWithConnectionPool<PostgreSqlDatabase> _databaseProviderWithConnectionPool;
        private bool _isDisposed;
        private readonly object _syncRoot = new object();

        public PostgreSqlDatabaseProvider()
        {
            _databaseProviderWithConnectionPool = new SqlDatabaseProviderWithConnectionPool<PostgreSqlDatabase>(CreateConnectionPoolFromConnectionString, CreateDatabaseFromConnectionPool);
        }

        ISqlDatabase ISqlDatabaseProvider.GetDatabase(string connectionString)
        {
            return _databaseProviderWithConnectionPool.GetDatabase(connectionString);
        }

        public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
        {
            // Any exception that is not a PostgresException, and any SQL state other than a unique
            // violation, gives null.
            var npgsqlException = ex as PostgresException;
            if (npgsqlException == null)
                return null;
            if (npgsqlException.SqlState == PostgresErrorCodes.UniqueViolation)
                return SqlDatabaseExceptionType.UniqueKeyViolation;
            return null;
        }

        public string GetServerInfoSql()
        {
            return "select version()";
        }

        public PostgreSqlDatabase GetNonConnectionPooledDatabase(string connectionString)
        {
            return new PostgreSqlDatabase(async (ct) =>
            {
                using (Profiler.Task("PostgreSql.OpenConnection"))
                {
                    // Each open creates a new connection, and the release delegate disposes it
                    // instead of pooling it.
                    var connection = new NpgsqlConnection(connectionString);
                    try
                    {
                        await connection.OpenAsync(ct).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Disposing before rethrowing keeps a connection that failed to open from
                        // staying alive.
                        connection.Dispose();
                        throw;
                    }
                    return connection;
                }
            }, c => c.Dispose());
        }

        public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            return _databaseProviderWithConnectionPool.CloseConnectionPoolAsync(cancellationToken);
        }

        public void Dispose()
        {
            // The lock and flag make Dispose idempotent, so only the first call disposes the pool
            // helper.
            lock (_syncRoot)
            {
                if (_isDisposed)
                    return;
                _databaseProviderWithConnectionPool.Dispose();
                _isDisposed = true;
            }
        }

        private DbConnectionPool CreateConnectionPoolFromConnectionString(string connectionString)
        {
            // The pool's name ends with the Database value parsed from the connection string.
            return new DbConnectionPool(() => new NpgsqlConnection(connectionString), 1, 20, TimeSpan.FromMinutes(1), $"MsSql:{new NpgsqlConnectionStringBuilder(connectionString).Database}");
        }

        private PostgreSqlDatabase CreateDatabaseFromConnectionPool(DbConnectionPool connectionPool)
        {
            return new PostgreSqlDatabase(connectionPool.GetConnectionAsync, connectionPool.ReleaseConnection);
        }
    }
}
