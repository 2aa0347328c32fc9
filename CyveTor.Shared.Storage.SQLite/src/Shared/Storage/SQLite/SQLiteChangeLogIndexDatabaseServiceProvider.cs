/*
 * Registers the SQLite change-log index storage with Autofac. It wires the shared SQLite services
 * and a document database keyed to the index connection string. It then registers each index
 * database with its SQLite SQL provider. Resolving IChangeLogIndexDatabase builds a
 * SqlChangeLogIndexDatabase over a fresh SqlDocumentDatabase and the singleton index provider. The
 * attribute tags this class with "SQLite" and "ChangeLogIndex".
 */
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines.Indexes;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DocumentDb;
using Shared.Storage.SQLite.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReference;

namespace Shared.Storage.SQLite
{
    [DatabaseServiceProvider("SQLite", "ChangeLogIndex")]
    public class SQLiteChangeLogIndexDatabaseServiceProvider : IDatabaseServiceProvider
    {
        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterSQLiteStorage();
            // The connection string is read from the singleton index provider when the component
            // is resolved, not when it is registered.
            builder.RegisterSQLiteDocumentDatabase(c => c.Resolve<SQLiteChangeLogIndexDatabaseProvider>().ConnectionString);

            // A lambda registration with no SingleInstance runs on every resolve. Each resolve
            // therefore gets its own SqlChangeLogIndexDatabase and SqlDocumentDatabase.
            builder.Register(c => new SqlChangeLogIndexDatabase(new SqlDocumentDatabase(c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>()), c.Resolve<SQLiteDatabaseProvider>(), c.Resolve<ISqlChangeLogIndexDatabaseProvider>())).AsSelf().As<IChangeLogIndexDatabase>();
            // Registering the type AsSelf and as the interface in one SingleInstance registration
            // makes both resolve to one shared instance. That instance is the provider the lambdas
            // on the lines above resolve by either type.
            builder.RegisterType<SQLiteChangeLogIndexDatabaseProvider>().As<ISqlChangeLogIndexDatabaseProvider>().AsSelf().SingleInstance();

            builder.RegisterType<SqlChangeLogEntityReferenceIndexDatabase>().As<IChangeLogEntityReferenceIndexDatabase>();
            builder.RegisterType<SQLiteChangeLogEntityReferenceIndexDatabaseProvider>().As<ISqlChangeLogEntityReferenceIndexDatabaseProvider>().SingleInstance();

            builder.RegisterType<SqlChangeLogEntityKeyIndexDatabase>().As<IChangeLogEntityKeyIndexDatabase>();
            builder.RegisterType<SQLiteChangeLogEntityKeyIndexDatabaseProvider>().As<ISqlChangeLogEntityKeyIndexDatabaseProvider>().SingleInstance();

            builder.RegisterType<SqlChangeLogEntityChangeByEntityIdIndexDatabase>().As<IChangeLogEntityChangeByEntityIdIndexDatabase>();
            builder.RegisterType<SQLiteChangeLogEntityChangeByEntityIdIndexDatabaseProvider>().As<ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider>();

            builder.RegisterType<SqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabase>().As<IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase>();
            builder.RegisterType<SQLiteChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>().As<ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>().SingleInstance();
        }
    }
}
