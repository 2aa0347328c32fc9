using System;
using System.Collections.Generic;
using Autofac;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases.PostgreSql;
using Shared.Storage.PostgreSql.Sequences;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.PostgreSql.DocumentDb
{
    public static class PostgreSqlDocumentDatabaseContainerBuilderExtensions
    {
        /// <summary>
        /// Static set of builders that already hold a PostgreSqlDocumentDatabaseProvider
        /// registration, shared across all calls in the process.
        /// </summary>
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        public static void RegisterPostgreSqlDocumentDatabase(this ContainerBuilder builder, 
            Func<IComponentContext, string> getConnectionString)
        {
            builder.RegisterPostgreSqlStorage();
            builder.RegisterPostgreSqlSequence(getConnectionString);
            // HashSet.Add returns false for a builder already in the set, so calling this method
            // twice on one builder registers the provider only once.
            if (_registeredBuilders.Add(builder)) builder.RegisterType<PostgreSqlDocumentDatabaseProvider>().SingleInstance();
            builder.RegisterPostgreSqlDatabaseUpdater(getConnectionString, "Document",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), DocumentDbScripts.V1_0_0_0),
                new SqlDocumentDbVersionUpdater_1_0_1_0("Key"),
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 2, 0), postgreSqlScript: DocumentDbScripts.V1_0_2_0),
                new SqlDocumentDbVersionUpdater_1_0_3_0("Key"),
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 4, 0), postgreSqlScript: DocumentDbScripts.V1_0_4_0));
        }
    }
}
