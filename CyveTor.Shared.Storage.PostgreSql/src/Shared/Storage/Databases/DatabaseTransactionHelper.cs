using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases
{
    public static class DatabaseTransactionHelper
    {
        /// <summary>
        /// On success the connection stays open under the returned transaction.
        /// </summary>
        public static async Task<DbTransaction> StartTransactionAsync(Func<CancellationToken, Task<DbConnection>> openConnectionAsync,
            Action<DbConnection> releaseConnection, Func<DbConnection, DbTransaction> beginTransaction, CancellationToken cancellationToken)
        {
            var connection = await openConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return beginTransaction(connection);
            }
            catch
            {
                // No transaction means no caller holds the connection, so it is released here
                // before the rethrow.
                releaseConnection(connection);
                throw;
            }
        }
    }
}
