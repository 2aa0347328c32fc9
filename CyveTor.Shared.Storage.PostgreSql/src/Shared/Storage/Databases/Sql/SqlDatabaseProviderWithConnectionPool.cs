using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Database;

namespace Shared.Storage.Databases.Sql
{
    /// <summary>One connection pool and database per connection string.</summary>
    public class SqlDatabaseProviderWithConnectionPool<T> : IDisposable
    {
        private readonly Func<string, DbConnectionPool> _createConnectionPool;
        private readonly Func<DbConnectionPool, T> _createDatabase;
        private readonly Dictionary<string, Tuple<DbConnectionPool, T>> _databases = new Dictionary<string, Tuple<DbConnectionPool, T>>();

        public SqlDatabaseProviderWithConnectionPool(Func<string, DbConnectionPool> createConnectionPool, Func<DbConnectionPool, T> createDatabase)
        {
            _createConnectionPool = createConnectionPool;
            _createDatabase = createDatabase;
        }

        public T GetDatabase(string connectionString)
        {
            // The lock spans creation, so two callers with one new string never create two pools.
            lock (_databases)
            {
                if (!_databases.TryGetValue(connectionString, out var database))
                {
                    var connectionPool = _createConnectionPool(connectionString);
                    database = Tuple.Create(connectionPool, _createDatabase(connectionPool));
                    _databases.Add(connectionString, database);
                }
                return database.Item2;
            }
        }

        public async Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            DbConnectionPool[] connectionPools;
            lock (_databases)
            {
                // Pools are taken out under the lock and closed outside it, since a lock cannot be
                // held across an await. A later GetDatabase creates a fresh pool.
                connectionPools = _databases.Values.Select(d => d.Item1).ToArray();
                _databases.Clear();
            }

            foreach (var connectionPool in connectionPools)
                await connectionPool.CloseAsync(cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            // Blocks until every pool is closed.
            CloseConnectionPoolAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
