/*
 * Registers the SQLite document database. The connection string comes from a singleton
 * SQLiteDocumentDatabaseConnectionStringProvider, and DocumentDatabase is built from the shared
 * SQLite provider and a new SqlDocumentDatabase.
 */
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DocumentDb;

namespace Shared.Storage.SQLite
{
    [DatabaseServiceProvider("SQLite", "Document")]
    public class SQLiteDocumentDatabaseServiceProvider : IDatabaseServiceProvider
    {
        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterSQLiteStorage();
            builder.RegisterSQLiteDocumentDatabase(c => c.Resolve<SQLiteDocumentDatabaseConnectionStringProvider>().ConnectionString);

            builder.RegisterType<SQLiteDocumentDatabaseConnectionStringProvider>().SingleInstance();

            // The lambda has no As clause, so the component is exposed as DocumentDatabase and a
            // new instance is built on each resolve.
            builder.Register(c => new DocumentDatabase(c.Resolve<SQLiteDatabaseProvider>(), new SqlDocumentDatabase(c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>()), c.Resolve<SQLiteDocumentDatabaseConnectionStringProvider>().ConnectionString));
        }
    }
}
