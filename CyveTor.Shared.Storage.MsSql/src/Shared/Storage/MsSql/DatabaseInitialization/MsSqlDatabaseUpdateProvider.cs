/*
 * Adapts a SQL Server database to the update-provider contract used during database
 * initialization. It opens non-pooled connections, runs each update in a serializable transaction
 * that CommitUpdate later commits, and hands version decisions to SqlUpgradeHelper. One database
 * object, obtained at construction from the connection string, backs every connection and
 * transaction, while closing the pool goes through the shared provider. Checking existence also
 * turns on snapshot isolation for the catalog in the connection string, and the class never
 * creates a database itself. Async calls are blocked on synchronously throughout.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases.Sql.CommandText;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.DatabaseVersioning.Sql;

namespace Shared.Storage.MsSql.DatabaseInitialization
{
    public class MsSqlDatabaseUpdateProvider : IDatabaseUpdaterProvider
    {
        private readonly MsSqlDatabaseProvider _databaseProvider;
        private readonly string _connectionString;
        /// <summary>
        /// Created once from the connection string; every connection and update transaction in this
        /// class comes from it.
        /// </summary>
        private readonly MsSqlDatabase _database;

        public string DatabaseKey { get; }

        public string DatabaseName { get; }


        public MsSqlDatabaseUpdateProvider(MsSqlDatabaseProvider databaseProvider, string connectionString)
        {
            _databaseProvider = databaseProvider;
            _connectionString = connectionString;
            _database = databaseProvider.GetNonConnectionPooledDatabase(connectionString);

            // The key holds the full connection string, so two providers share a key only when
            // their connection strings match character for character.
            DatabaseKey = "mssql:" + connectionString;
            // A readable "server, catalog" label, for example "db01, Reports".
            DatabaseName = CreateDatabaseName(connectionString);
        }


        public IDatabaseConnection OpenConnection()
        {
            // Blocks on the async open, so a failure surfaces as an AggregateException wrapping
            // the original error.
            return _database.OpenConnectionAsync(CancellationToken.None).Result;
        }


        public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            return _databaseProvider.CloseConnectionPoolAsync(cancellationToken);
        }


        public IDatabaseQueryable StartUpdate()
        {
            // Serializable isolation keeps concurrent work from interleaving with the changes an
            // update makes, and the call blocks until the transaction has started.
            return _database.StartTransactionAsync(IsolationLevel.Serializable, CancellationToken.None).Result;
        }


        /// <summary>
        /// The argument must be the transaction that StartUpdate returned, because any other
        /// IDatabaseQueryable fails this cast with an InvalidCastException.
        /// </summary>
        public void CommitUpdate(IDatabaseQueryable queryable)
        {
            ((MsSqlDatabaseTransaction)queryable).Commit();
        }


        /// <summary>
        /// Opens and disposes a connection only to ensure snapshot isolation on the catalog named
        /// in the connection string. The method returns true once that succeeds, and connection or
        /// query failures propagate as exceptions instead.
        /// </summary>
        public bool DatabaseExists()
        {
            using (var connection = OpenConnection())
            {
                EnsureSnapshotIsolationAllowed(connection, new SqlConnectionStringBuilder(_connectionString).InitialCatalog);
            }

            return true;
        }


        public string CheckDatabaseForErrors()
        {
            return null;
        }


        /// <summary>
        /// Nothing is created here; the existing database is only checked through DatabaseExists.
        /// </summary>
        public void CreateDatabase()
        {
            if (DatabaseExists() == false)
            {
                throw new InvalidOperationException("Database needs to be created manually.");
            }
        }


        /// <summary>
        /// Hands back this same provider instead of a copy, so the caller's "backup" and the live
        /// database are one and the same.
        /// </summary>
        public virtual IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup()
        {
            return this;
        }
        

        public virtual void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup)
        {
        }


        /// <summary>
        /// Version handling isn't SQL Server specific, so this method and GetUpgraders pass their
        /// arguments unchanged to SqlUpgradeHelper.
        /// </summary>
        public DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow,
            ISqlDatabaseVersionUpdater[] updaters)
        {
            return SqlUpgradeHelper.CheckDatabaseVersion(latestVersionRow, lastUseRow, updaters);
        }


        public ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow,
            ISqlDatabaseVersionUpdater[] updaters)
        {
            return SqlUpgradeHelper.GetUpgraders(latestVersionRow, lastUseRow, updaters);
        }


        private void EnsureSnapshotIsolationAllowed(IDatabaseConnection connection, string databaseName)
        {
            // In sys.databases a snapshot_isolation_state of 0 means snapshot isolation is off.
            // Only that value triggers the ALTER below, and any other state leaves the database as
            // it is.
            var snapshotEnabled = connection.ExecuteScalarAsync(
                @"select snapshot_isolation_state FROM sys.databases WHERE name = @DatabaseName",
                DbQueryParameter.Create("DatabaseName", databaseName),
                CancellationToken.None).Result;
            if (snapshotEnabled.AsInt32() == 0)
            {
                // ALTER DATABASE can't take the name as a parameter, so the name is bracket-quoted
                // with every ] doubled; for example, a]b becomes [a]]b].
                connection.ExecuteNonQueryAsync(
                    string.Format(@"alter database [{0}] set allow_snapshot_isolation on", (databaseName ?? string.Empty).Replace("]", "]]")),
                    CancellationToken.None).Wait();
                Oblatix.CyveTor.Shared.Logging.ApplicationLog.WriteInfo("Snapshot isolation enabled.");
            }
        }


        private string CreateDatabaseName(string connectionString)
        {
            // If the connection string fails to parse, a placeholder label is returned rather than
            // an exception.
            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                return string.Format("{0}, {1}", builder.DataSource, builder.InitialCatalog);
            }
            catch
            {
                return "(invalid connection string)";
            }
        }
    }
}
