/*
 * Represents one PostgreSQL database through two delegates: one opens a connection and the other
 * hands it back. The provider supplies either pool-backed or directly created delegates.
 * Connections and transactions built here receive the release delegate so they can return their
 * connection.
 */
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using System;

namespace Shared.Storage.PostgreSql
{
    public class PostgreSqlDatabase : ISqlDatabase
    {
        private readonly Func<CancellationToken, Task<DbConnection>> _openConnectionAsync;
        private readonly Action<DbConnection> _releaseConnection;

        public PostgreSqlDatabase(Func<CancellationToken, Task<DbConnection>> openConnectionAsync, Action<DbConnection> releaseConnection)
        {
            _openConnectionAsync = openConnectionAsync;
            _releaseConnection = releaseConnection;
        }

        /// <summary>
        /// Takes no lock. It returns a completed task holding Disposable.Empty, whatever the
        /// timeout.
        /// </summary>
        public Task<IDisposable> LockForLongRunningQueryAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            return Task.FromResult<IDisposable>(Disposable.Empty);
        }

        /// <summary>
        /// The explicit interface members forward to the public methods, which return the concrete
        /// PostgreSQL types.
        /// </summary>
        async Task<IDatabaseConnection> ISqlDatabase.OpenConnectionAsync(CancellationToken cancellationToken)
        {
            return await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        }

        async Task<IDatabaseTransaction> ISqlDatabase.StartTransactionAsync(CancellationToken cancellationToken)
        {
            return await StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<DatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        {
            var dbConnection = await _openConnectionAsync(cancellationToken).ConfigureAwait(false);
            return new DatabaseConnection(this, dbConnection, DbTypeMap.GetDbType, _releaseConnection);
        }

        public async Task<PostgreSqlDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken)
        {
            // Each transaction opens its connection through the same delegate and begins at
            // RepeatableRead isolation.
            var dbTransaction = await DatabaseTransactionHelper.StartTransactionAsync(_openConnectionAsync, _releaseConnection, c => c.BeginTransaction(System.Data.IsolationLevel.RepeatableRead), cancellationToken).ConfigureAwait(false);
            return new PostgreSqlDatabaseTransaction(this, dbTransaction, _releaseConnection);
        }
    }
}
