using System;
using Autofac;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DocumentDb;
using Shared.Storage.SQLite.Timelines;
using Shared.Storage.Timelines;

namespace Shared.Storage.SQLite
{
    [DatabaseServiceProvider("SQLite", "Timeline")]
    public class SQLiteTimelineDatabaseServiceProvider : IDatabaseServiceProvider
    {
        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterSQLiteStorage();
            builder.RegisterSQLiteDocumentDatabase(c => c.Resolve<SQLiteTimelineDatabaseProvider>().ConnectionString);

            builder.RegisterType<SQLiteTimelineDatabaseProvider>().As<ISqlTimelineDatabaseProvider>().AsSelf().SingleInstance();
            builder.RegisterType<ChangeLogCache>().SingleInstance();

            // Every resolve of ITimelineDatabase builds a new SqlTimelineDatabase. The
            // ChangeLogCache it receives is the one singleton shared by all of them.
            builder.Register(c => new SqlTimelineDatabase(c.Resolve<IGlobalAppSettingsSnapshot>(), c.Resolve<SQLiteDatabaseProvider>(), c.Resolve<ISqlTimelineDatabaseProvider>(), CreateSqlDocumentDatabase(c), c.Resolve<ChangeLogCache>(), c.Resolve<SQLiteSequence>())).As<ITimelineDatabase>();
            builder.Register(c => new TimelineDocumentDatabase(c.Resolve<SQLiteDatabaseProvider>(), CreateSqlDocumentDatabase(c), c.Resolve<ISqlTimelineDatabaseProvider>().ConnectionString));

            builder.RegisterDatabaseUpdater(
                c => c.Resolve<SQLiteTimelineDatabaseProvider>().ConnectionString,
                "Timeline",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0)));
        }

        /// <summary>
        /// A new SqlDocumentDatabase is built on each call, so no two consumers share one.
        /// </summary>
        private static SqlDocumentDatabase CreateSqlDocumentDatabase(IComponentContext c)
        {
            return new SqlDocumentDatabase(c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>());
        }
    }
}
