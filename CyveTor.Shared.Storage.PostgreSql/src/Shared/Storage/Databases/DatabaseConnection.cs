using System;
using System.Data;
using System.Data.Common;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// Has no transaction, so each command runs on its own.
    /// </summary>
    public class DatabaseConnection : DatabaseQueryable, IDatabaseConnection
    {
        private readonly Action<DbConnection> _releaseConnection;
        private bool _isDisposed;

        public DatabaseConnection(ISqlDatabase database, DbConnection connection, Func<Type, DbType?> getDbType, Action<DbConnection> releaseConnection)
            : base(database, connection, null, getDbType)
        {
            _releaseConnection = releaseConnection;
        }

        /// <summary>
        /// Gives the connection to its releaser once; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;
            _releaseConnection(Connection);
        }
    }
}
