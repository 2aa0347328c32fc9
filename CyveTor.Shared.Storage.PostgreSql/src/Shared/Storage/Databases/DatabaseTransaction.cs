using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
    /// <summary>A transaction on its own connection; disposing it without Commit rolls it back, then releases the connection.</summary>
    public class DatabaseTransaction : DatabaseQueryable, IDatabaseTransaction
    {
        private readonly Action<DbConnection> _releaseConnection;
        private bool _isDisposed;

        /// <summary>
        /// Rows per insert statement. Each row adds one parameter per column, so 100 rows of 5
        /// columns send 500 parameters.
        /// </summary>
        protected virtual int MaxInsertBatchSize { get { return 100; } }

        public DatabaseTransaction(ISqlDatabase database, DbTransaction transaction, Func<Type, DbType?> getDbType, Action<DbConnection> releaseConnection)
            : base(database, transaction.Connection, transaction, getDbType)
        {
            _releaseConnection = releaseConnection;
        }

        /// <summary>Inserts the rows with multi-row insert statements of at most MaxInsertBatchSize rows.</summary>
        public virtual async Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken)
        {
            var columnNames = string.Join(", ", table.Columns.Select(c => c.Name));
            for (int start = 0; start < rows.Length; start += MaxInsertBatchSize)
            {
                var batch = rows.Skip(start).Take(MaxInsertBatchSize).ToArray();
                // Parameter P{r}_{c} is row r, column c of the batch. Names restart at P0_0 in
                // every batch because each batch is its own statement.
                var parameters = batch.SelectMany((row, r) => row.Select((value, c) => DbQueryParameter.Create($"P{r}_{c}", value))).ToArray();
                var values = batch.Select((row, r) => $"({string.Join(", ", row.Select((value, c) => $"@P{r}_{c}"))})");
                await ExecuteNonQueryAsync($"insert into {table.Name} ({columnNames}) values {string.Join(", ", values)}", parameters, cancellationToken).ConfigureAwait(false);
            }
        }

        public void Commit()
        {
            Transaction.Commit();
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so the connection is released only once.
            if (_isDisposed)
                return;
            _isDisposed = true;
            try
            {
                Transaction.Dispose();
            }
            finally
            {
                // Runs even when disposing the transaction throws, so the connection is always
                // handed back.
                _releaseConnection(Connection);
            }
        }
    }
}
