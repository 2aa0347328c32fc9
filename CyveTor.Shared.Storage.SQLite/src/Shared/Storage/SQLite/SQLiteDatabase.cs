/*
 * Adapts a pair of delegates into an ISqlDatabase. One delegate opens connections and the other
 * releases them. Connections and transactions are opened through the first and given the second,
 * so whatever supplied the delegates decides whether release returns a connection to a pool or
 * disposes it. The explicit interface members forward to public methods that return the concrete
 * SQLite types.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.SQLite.Windows;

namespace Shared.Storage.SQLite
{
    public class SQLiteDatabase : ISqlDatabase
    {
        private readonly Func<CancellationToken, Task<IDbConnection>> _openConnectionAsync;
        private readonly Action<IDbConnection> _releaseConnection;

        public SQLiteDatabase(Func<CancellationToken, Task<IDbConnection>> openConnectionAsync, Action<IDbConnection> releaseConnection)
        {
            _openConnectionAsync = openConnectionAsync;
            _releaseConnection = releaseConnection;
        }

        async Task<IDatabaseConnection> ISqlDatabase.OpenConnectionAsync(CancellationToken cancellationToken)
        {
            return await this.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        }

        async Task<IDatabaseTransaction> ISqlDatabase.StartTransactionAsync(CancellationToken cancellationToken)
        {
            return await this.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<DatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        {
            IDbConnection connection = await _openConnectionAsync(cancellationToken).ConfigureAwait(false);
            return new DatabaseConnection(this, connection, DbTypeMap.GetDbType, _releaseConnection);
        }

        public async Task<SQLiteDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken)
        {
            // The helper opens a connection with the same delegates and begins a transaction on
            // it. BeginTransaction with no arguments uses the provider's default isolation level.
            IDbTransaction transaction = await DatabaseTransactionHelper.StartTransactionAsync(_openConnectionAsync, _releaseConnection, c => c.BeginTransaction(), cancellationToken).ConfigureAwait(false);
            return new SQLiteDatabaseTransaction(this, transaction, _releaseConnection);
        }
    }
}
