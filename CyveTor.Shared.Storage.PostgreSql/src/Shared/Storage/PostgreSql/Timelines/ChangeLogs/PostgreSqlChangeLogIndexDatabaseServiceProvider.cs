/*
 * Autofac registrations, tagged for the PostgreSql change-log index database, that bring together
 * the shared PostgreSQL storage, a document database and the change-log index services. The
 * document database gets its connection string from the index provider, and that provider is the
 * same singleton the composite index database receives through its interface. Each generic SQL
 * index database is paired with the PostgreSQL provider that supplies its SQL text. Every
 * registration here is a single instance.
 */
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines.Indexes;
using Shared.Storage.DocumentDb;
using Shared.Storage.PostgreSql.DocumentDb;
using Shared.Storage.PostgreSql.Sequences;
using Shared.Storage.PostgreSql.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;

namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs
{
  [DatabaseServiceProvider("PostgreSql", "ChangeLogIndex")]
  public class PostgreSqlChangeLogIndexDatabaseServiceProvider : IDatabaseServiceProvider
  {
    public void RegisterServices(ContainerBuilder builder)
    {
      builder.RegisterPostgreSqlStorage();

      // The connection string is fetched only when the document database is resolved, so a missing
      // setting surfaces then as the provider's constructor exception.
      builder.RegisterPostgreSqlDocumentDatabase(c => c.Resolve<PostgreSqlChangeLogIndexDatabaseProvider>().ConnectionString);

      // The composite gets its own `SqlDocumentDatabase`, built inside the lambda. Because the
      // registration is a single instance, that inner object is created once.
      builder.Register(
              c => new SqlChangeLogIndexDatabase(
                  new SqlDocumentDatabase(c.Resolve<PostgreSqlDocumentDatabaseProvider>(), c.Resolve<PostgreSqlSequence>()),
                  c.Resolve<PostgreSqlDatabaseProvider>(),
                  c.Resolve<ISqlChangeLogIndexDatabaseProvider>()))
          .AsSelf()
          .As<IChangeLogIndexDatabase>()
          .SingleInstance();

      // Registered as both the interface and the concrete type, so lookups by either type get the
      // same singleton.
      builder.RegisterType<PostgreSqlChangeLogIndexDatabaseProvider>()
          .As<ISqlChangeLogIndexDatabaseProvider>()
          .AsSelf()
          .SingleInstance();

      // Each of the four index kinds below is registered as a pair: the generic SQL index database
      // and its PostgreSQL SQL provider.
      builder.RegisterType<SqlChangeLogEntityReferenceCountIndexDatabase>()
          .As<IChangeLogEntityReferenceCountIndexDatabase>()
          .SingleInstance();
      builder.RegisterType<PostgreSqlChangeLogEntityReferenceCountIndexDatabaseProvider>()
          .As<ISqlChangeLogEntityReferenceCountIndexDatabaseProvider>()
          .SingleInstance();

      builder.RegisterType<SqlChangeLogEntityKeyIndexDatabase>()
          .As<IChangeLogEntityKeyIndexDatabase>()
          .SingleInstance();
      builder.RegisterType<PostgreSqlChangeLogEntityKeyIndexDatabaseProvider>()
          .As<ISqlChangeLogEntityKeyIndexDatabaseProvider>()
          .SingleInstance();

      builder.RegisterType<SqlChangeLogEntityChangeByEntityIdIndexDatabase>()
          .As<IChangeLogEntityChangeByEntityIdIndexDatabase>()
          .SingleInstance();
      builder.RegisterType<PostgreSqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider>()
          .As<ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider>()
          .SingleInstance();

      builder.RegisterType<SqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabase>()
          .As<IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase>()
          .SingleInstance();
      builder.RegisterType<PostgreSqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>()
          .As<ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>()
          .SingleInstance();
    }
  }
}
