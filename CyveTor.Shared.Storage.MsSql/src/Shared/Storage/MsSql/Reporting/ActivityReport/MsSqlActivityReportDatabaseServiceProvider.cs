/*
 * Tagged with the MsSql and ActivityReport keys, this provider registers the services for the SQL
 * Server activity report database. It adds shared storage and a document database whose connection
 * string comes from the activity report provider. It also registers one IActivityReportDatabase
 * built from the environment, user, team and category report providers, which share the same table
 * prefix. Finally it adds the chain of schema updaters for the ActivityReport database, whose
 * script templates have their {tablePrefix} placeholder replaced before use.
 */
using System;
using System.Threading;
using Autofac;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.MsSql.DatabaseInitialization;
using Shared.Storage.MsSql.DocumentDb;
using Shared.Storage.MsSql.Reporting.ActivityReport.Updaters;
using Shared.Storage.MsSql.Reporting.CategoryReporting;
using Shared.Storage.MsSql.Reporting.EnvironmentReporting;
using Shared.Storage.MsSql.Reporting.TeamReporting;
using Shared.Storage.MsSql.Reporting.UserReporting;
using Shared.Storage.MsSql.Sequences;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CategoryReporting.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.EnvironmentReporting.Sql;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Reporting.TeamReporting.Sql;
using Shared.Storage.Reporting.UserReporting.Sql;
using Shared.Storage.Sequences;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb;
using Shared.Storage.MsSql.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Helpers;

namespace Shared.Storage.MsSql.Reporting.ActivityReport
{
    [DatabaseServiceProviderAttribute("MsSql", "ActivityReport")]
    public class MsSqlActivityReportDatabaseServiceProvider : IDatabaseServiceProvider
    {
        /// <summary>
        /// Built on first resolution and then reused, so every container registered through this
        /// provider object shares one cache instance.
        /// </summary>
        private readonly Lazy<SqlEntityReportCache> _entityReportCache = new Lazy<SqlEntityReportCache>(() => new SqlEntityReportCache());

        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterMsSqlStorage();
            builder.RegisterMsSqlDocumentDatabase(c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionString);


            // Two separate SqlDocumentDatabase objects are built: one is wrapped in
            // SqlReportingDatabase and one is passed directly. Both use the resolved document
            // database provider and sequence, while the per-area report providers are created
            // inline rather than resolved.
            builder.Register(c => new SqlActivityReportDatabase(
                c.Resolve<MsSqlDatabaseProvider>(),
                c.Resolve<ISqlActivityReportDatabaseProvider>(),
                new MsSqlEntityReportDatabaseProvider(MsSqlActivityReportDatabaseProvider.TablePrefix),
                new SqlEnvironmentReportDatabaseProvider(MsSqlActivityReportDatabaseProvider.TablePrefix),
                new SqlUserReportDatabaseProvider(MsSqlActivityReportDatabaseProvider.TablePrefix),
                new SqlTeamReportDatabaseProvider(MsSqlActivityReportDatabaseProvider.TablePrefix),
                new SqlCategoryReportDatabaseProvider(MsSqlActivityReportDatabaseProvider.TablePrefix),
                c.Resolve<MsSqlSequence>(),
                new SqlReportingDatabase(new SqlDocumentDatabase(c.Resolve<MsSqlDocumentDatabaseProvider>(), c.Resolve<MsSqlSequence>()), c.Resolve<IObserver<ReportSaved>>(), c.Resolve<TimestampedDocumentWithAgeCache<SqlReport>>()),
                new SqlDocumentDatabase(c.Resolve<MsSqlDocumentDatabaseProvider>(), c.Resolve<MsSqlSequence>()),
                _entityReportCache.Value,
                c.Resolve<SqlActivityReportCache>(),
                c.Resolve<CommonReportingQueries>()
                )).As<IActivityReportDatabase>().SingleInstance();
            // Registering one instance both as itself and as the interface means the document
            // database, the updaters and the report database all read the connection string from
            // the same object.
            builder.RegisterType<MsSqlActivityReportDatabaseProvider>().AsSelf().As<ISqlActivityReportDatabaseProvider>().SingleInstance();

            builder.RegisterMsSqlDatabaseUpdater(c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionString,
                "ActivityReport",
                new SqlScriptDatabaseVersionUpdater(
                    new Version(1, 0, 0, 0),
                    (EntityReportDbScripts.V1_0_0_0 + ActivityReportDbScripts.V1_0_0_0).Replace("{tablePrefix}", "Ar_"),
                    null),
                new SqlScriptDatabaseVersionUpdater(
                    new Version(1, 0, 1, 0),
                    null,
                    ActivityReportDbScripts.V1_0_1_0.Replace("{tablePrefix}", "Ar_")),
                new SqlScriptDatabaseVersionUpdater(
                    new Version(2, 0, 0, 0),
                    EntityReportDbScripts.V1_0_0_0_Drop.Replace("{tablePrefix}", "Gr_") +
                    ActivityReportDbScripts.V1_0_0_0_GroupReportDrop.Replace("{tablePrefix}", "Gr_") +
                    EntityReportDbScripts.V1_0_0_0_Drop.Replace("{tablePrefix}", "Ar_") +
                    ActivityReportDbScripts.V1_0_1_0_Drop.Replace("{tablePrefix}", "Ar_") +
                    EntityReportDbScripts.V2_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    ActivityReportDbScripts.V2_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    EnvironmentReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    UserReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    TeamReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    CategoryReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_"),
                    null,
                    (queryable, registryTable) =>
                    {
                        // After the script runs, each registry entry whose key starts with
                        // Database/GroupReport is deleted on the same queryable, passing the
                        // timestamp read with it and blocking on each delete.
                        registryTable.GetByKeyStart(queryable, "Database/GroupReport").Each(e => registryTable.DeleteAsync(queryable, e.Key, e.Timestamp, CancellationToken.None).Wait());
                    }),
                new MsSqlActivityReportDbVersionUpdater_2_1_0_0(ActivityReportDbScripts.V2_1_0_0.Replace("{tablePrefix}", "Ar_")),
                new MsSqlActivityReportDbVersionUpdater_2_2_0_0(ActivityReportDbScripts.V2_2_0_0.Replace("{tablePrefix}", "Ar_")),
                new MsSqlActivityReportDbVersionUpdater_2_3_0_0(ActivityReportDbScripts.V2_3_0_0.Replace("{tablePrefix}", "Ar_")),
                new SqlActivityReportDbVersionUpdater_2_3_1_0("[Key]"),
                new MsSqlActivityReportDbVersionUpdater_2_4_0_0(ActivityReportDbScripts.V2_4_0_0.Replace("{tablePrefix}", "Ar_")));
        }
    }
}
