/*
 * Autofac registrations, tagged for the PostgreSql timeline database, that wire the timeline store
 * to PostgreSQL. The document database, the timeline database, the document-backed timeline
 * database and the schema updater all use the connection string from
 * `PostgreSqlTimelineDatabaseProvider`. Two caches are registered as singletons and passed into
 * `SqlTimelineDatabase` together with the shared sequence service.
 */
using System;
using Autofac;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb;
using Shared.Storage.PostgreSql.DocumentDb;
using Shared.Storage.PostgreSql.Sequences;
using Shared.Storage.Sequences;
using Shared.Storage.Timelines;

namespace Shared.Storage.PostgreSql.Timelines
{
  [DatabaseServiceProvider("PostgreSql", "Timeline")]
  public class PostgreSqlTimelineDatabaseServiceProvider : IDatabaseServiceProvider
  {
    public void RegisterServices(ContainerBuilder builder)
    {
      builder.RegisterPostgreSqlStorage();

      builder.RegisterPostgreSqlDocumentDatabase(c => c.Resolve<PostgreSqlTimelineDatabaseProvider>().ConnectionString);

      // Registered under the interface and as itself, because the connection-string lambdas
      // resolve the concrete type while `SqlTimelineDatabase` resolves the interface.
      builder.RegisterType<PostgreSqlTimelineDatabaseProvider>()
          .As<ISqlTimelineDatabaseProvider>()
          .AsSelf()
          .SingleInstance();

      builder.RegisterType<ChangeLogCache>().SingleInstance();
      builder.RegisterType<TimestampedDocumentWithAgeCache<Timeline>>().SingleInstance();

      builder.Register(
              c => new SqlTimelineDatabase(
                  c.Resolve<IGlobalAppSettingsSnapshot>(),
                  c.Resolve<PostgreSqlDatabaseProvider>(),
                  c.Resolve<ISqlTimelineDatabaseProvider>(),
                  CreateSqlDocumentDatabase(c),
                  c.Resolve<ChangeLogCache>(),
                  c.Resolve<PostgreSqlSequence>(),
                  c.Resolve<TimestampedDocumentWithAgeCache<Timeline>>()))
          .As<ITimelineDatabase>()
          .SingleInstance();

      // Calls `CreateSqlDocumentDatabase` again, so this service and `SqlTimelineDatabase` each
      // hold a separate `SqlDocumentDatabase` instance.
      builder.Register(
          c => new TimelineDocumentDatabase(
              c.Resolve<PostgreSqlDatabaseProvider>(),
              CreateSqlDocumentDatabase(c),
              c.Resolve<ISqlTimelineDatabaseProvider>().ConnectionString))
          .SingleInstance();

      builder.RegisterPostgreSqlDatabaseUpdater(
          c => c.Resolve<PostgreSqlTimelineDatabaseProvider>().ConnectionString,
          "Timeline",
          new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0)));
    }

    /// <summary>
    /// Returns a new instance on every call; sharing comes only from the singleton registrations
    /// that call it.
    /// </summary>
    private static SqlDocumentDatabase CreateSqlDocumentDatabase(Autofac.IComponentContext c) =>
        new SqlDocumentDatabase(c.Resolve<PostgreSqlDocumentDatabaseProvider>(), c.Resolve<PostgreSqlSequence>());
  }
}
