using System;
using System.Threading;
using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases.PostgreSql;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.PostgreSql.DocumentDb;
using Shared.Storage.PostgreSql.Reporting.ActivityReport.Updaters;
using Shared.Storage.PostgreSql.Sequences;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CategoryReporting.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.EnvironmentReporting.Sql;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Reporting.TeamReporting.Sql;
using Shared.Storage.Reporting.UserReporting.Sql;
using Shared.Storage.Reporting;
using Shared.Storage.DocumentCaching;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport
{
    [DatabaseServiceProvider("PostgreSql", "ActivityReport")]
    public class PostgreSqlActivityReportDatabaseServiceProvider : IDatabaseServiceProvider
    {
        /// <summary>
        /// One entity report cache per instance of this service provider, created on first use by
        /// the IActivityReportDatabase factory below.
        /// </summary>
        private readonly Lazy<SqlEntityReportCache> _entityReportCache = new Lazy<SqlEntityReportCache>(() => new SqlEntityReportCache());

        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterPostgreSqlStorage();
            
            // The document tables use the activity report's connection string. The delegate runs
            // at resolve time, so ISqlActivityReportDatabaseProvider may be registered later in
            // this method.
            builder.RegisterPostgreSqlDocumentDatabase(c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionString);

            // Two SqlDocumentDatabase instances are built: one wrapped by SqlReportingDatabase and
            // one passed directly. Both use the singleton document provider and the resolved
            // PostgreSqlSequence. Because the registration is SingleInstance, this factory runs
            // once per container.
            builder.Register(c => new SqlActivityReportDatabase(
                c.Resolve<PostgreSqlDatabaseProvider>(),
                c.Resolve<ISqlActivityReportDatabaseProvider>(),
                new PostgreSqlEntityReportDatabaseProvider(PostgreSqlActivityReportDatabaseProvider.TablePrefix),
                new SqlEnvironmentReportDatabaseProvider(PostgreSqlActivityReportDatabaseProvider.TablePrefix),
                new SqlUserReportDatabaseProvider(PostgreSqlActivityReportDatabaseProvider.TablePrefix),
                new SqlTeamReportDatabaseProvider(PostgreSqlActivityReportDatabaseProvider.TablePrefix),
                new SqlCategoryReportDatabaseProvider(PostgreSqlActivityReportDatabaseProvider.TablePrefix),
                c.Resolve<PostgreSqlSequence>(),
                new SqlReportingDatabase(new SqlDocumentDatabase(c.Resolve<PostgreSqlDocumentDatabaseProvider>(), c.Resolve<PostgreSqlSequence>()), c.Resolve<IObserver<ReportSaved>>(), c.Resolve<TimestampedDocumentWithAgeCache<SqlReport>>()),
                new SqlDocumentDatabase(c.Resolve<PostgreSqlDocumentDatabaseProvider>(), c.Resolve<PostgreSqlSequence>()),
                _entityReportCache.Value,
                c.Resolve<SqlActivityReportCache>(),
                c.Resolve<CommonReportingQueries>()
            ))
              .As<IActivityReportDatabase>()
              .SingleInstance();


            // Registered both as itself and as the interface, so the connection string delegates
            // above resolve the same singleton.
            builder.RegisterType<PostgreSqlActivityReportDatabaseProvider>()
              .AsSelf()
              .As<ISqlActivityReportDatabaseProvider>()
              .SingleInstance();

            builder.RegisterPostgreSqlDatabaseUpdater(c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionString, "ActivityReport",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), (EntityReportDbScripts.V1_0_0_0 + ActivityReportDbScripts.V1_0_0_0).Replace("{tablePrefix}", PostgreSqlActivityReportDatabaseProvider.TablePrefix)),
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 1, 0), postgreSqlScript: ActivityReportDbScripts.V1_0_1_0.Replace("{tablePrefix}", PostgreSqlActivityReportDatabaseProvider.TablePrefix)),
                new SqlScriptDatabaseVersionUpdater(new Version(2, 0, 0, 0),
                    EntityReportDbScripts.V1_0_0_0_Drop.Replace("{tablePrefix}", "Gr_") +
                    ActivityReportDbScripts.V1_0_0_0_GroupReportDrop.Replace("{tablePrefix}", "Gr_") +
                    EntityReportDbScripts.V1_0_0_0_Drop.Replace("{tablePrefix}", "Ar_") +
                    ActivityReportDbScripts.V1_0_1_0_Drop.Replace("{tablePrefix}", "Ar_") +
                    EntityReportDbScripts.V2_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    ActivityReportDbScripts.V2_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    Reporting.EnvironmentReporting.EnvironmentReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    Reporting.UserReporting.UserReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    Reporting.TeamReporting.TeamReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    Reporting.CategoryReporting.CategoryReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_"),
                    null,
                    (queryable, registryTable) =>
                    {
                        // Removes every registry entry whose key starts with
                        // "Database/GroupReport". Each delete is waited on in turn before the next
                        // one starts.
                        registryTable.GetByKeyStart(queryable, "Database/GroupReport")
                          .Each(e => registryTable.DeleteAsync(queryable, e.Key, e.Timestamp, CancellationToken.None).Wait());
                    }),
                new PostgreSqlActivityReportDbVersionUpdater_2_1_0_0(ActivityReportDbScripts.V2_1_0_0.Replace("{tablePrefix}", "Ar_")),
                new PostgreSqlActivityReportDbVersionUpdater_2_2_0_0(ActivityReportDbScripts.V2_2_0_0.Replace("{tablePrefix}", "Ar_")),
                new PostgreSqlActivityReportDbVersionUpdater_2_3_0_0(ActivityReportDbScripts.V2_3_0_0.Replace("{tablePrefix}", "Ar_")),
                new SqlActivityReportDbVersionUpdater_2_3_1_0("Key"),
                new PostgreSqlActivityReportDbVersionUpdater_2_4_0_0(ActivityReportDbScripts.V2_4_0_0.Replace("{tablePrefix}", "Ar_")));
        }
    }
}
