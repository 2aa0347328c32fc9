/*
 * Exposes SQLite databases in two forms. Pooled databases come through a generic pool provider fed
 * two factories: one builds a DbConnectionPool from a connection string, the other wraps a pool in
 * a SQLiteDatabase. Non-pooled databases open a fresh connection on each use and dispose it on
 * release. Connection creation, path lookup and exception classification are delegated to the
 * platform-specific ISQLiteDatabaseProvider.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Database;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.SQLite.DatabaseInitialization;

namespace Shared.Storage.SQLite
{
    public class SQLiteDatabaseParameters
    {
        public SQLiteDatabaseParameters(string connectionString, bool useConnectionPool)
        {
            ConnectionString = connectionString;
            UseConnectionPool = useConnectionPool;
        }

        public string ConnectionString { get; private set; }
        public bool UseConnectionPool { get; private set; }
    }

    public class SQLiteDatabaseProvider : ISqlDatabaseProvider, IDisposable
    {
        private readonly ISQLiteDatabaseProvider _databaseProvider;
        private readonly SqlDatabaseProviderWithConnectionPool<SQLiteDatabase> _databaseProviderWithConnectionPool;
        private readonly object _syncRoot = new object();
        private bool _isDisposed;

        public SQLiteDatabaseProvider(ISQLiteDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
            _databaseProviderWithConnectionPool = new SqlDatabaseProviderWithConnectionPool<SQLiteDatabase>(CreateConnectionPoolFromConnectionString, CreateDatabaseFromConnectionPool);
        }

        ISqlDatabase ISqlDatabaseProvider.GetDatabase(string connectionString)
        {
            return _databaseProviderWithConnectionPool.GetDatabase(connectionString);
        }

        public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
        {
            return _databaseProvider.GetExceptionType(ex);
        }

        public string GetServerInfoSql()
        {
            // The query returns text such as "SQLite " followed by the library version string.
            return "select 'SQLite ' || sqlite_version()";
        }

        private DbConnectionPool CreateConnectionPoolFromConnectionString(string connectionString)
        {
            // The pool name is "SQLite:" plus the database file name without its extension, so
            // ".../CyveTorCore.db" gives "SQLite:CyveTorCore".
            return new DbConnectionPool(
                () => _databaseProvider.CreateConnection(connectionString),
                1, 10, TimeSpan.FromMinutes(1), String.Format("SQLite:{0}", Path.GetFileNameWithoutExtension(_databaseProvider.GetDatabasePath(connectionString))));
        }

        private SQLiteDatabase CreateDatabaseFromConnectionPool(DbConnectionPool connectionPool)
        {
            return new SQLiteDatabase(connectionPool.GetConnectionAsync, connectionPool.ReleaseConnection);
        }

        public SQLiteDatabase GetNonConnectionPooledDatabase(string connectionString)
        {
            // The cancellation token passed to Task.Run only stops the work if it is cancelled
            // before the work starts. It does not interrupt an Open call that is already running.
            return new SQLiteDatabase((ct) => Task.Run(() =>
            {
                IDbConnection connection = _databaseProvider.CreateConnection(connectionString);
                try
                {
                    connection.Open();
                }
                catch
                {
                    // A connection whose Open fails is disposed before the exception is rethrown,
                    // so callers never receive or have to clean up an unopened connection.
                    connection.Dispose();
                    throw;
                }
                return connection;
            }, ct), c => c.Dispose());
        }

        public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            return _databaseProviderWithConnectionPool.CloseConnectionPoolAsync(cancellationToken);
        }

        public void Dispose()
        {
            // The lock and flag make repeated or concurrent Dispose calls do nothing after the
            // first.
            lock (_syncRoot)
            {
                if (_isDisposed)
                {
                    return;
                }

                _databaseProviderWithConnectionPool.Dispose();
                _isDisposed = true;
            }
        }
    }
}
