using System;
using System.Collections.Generic;
using Autofac;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.PostgreSql;
using Shared.Storage.PostgreSql.Sequences;

namespace Shared.Storage.Databases.PostgreSql
{
    public static class PostgreSqlSequenceContainerBuilderExtensions
    {
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        /// <summary>Registers PostgreSqlSequence and the "Sequence" database (its Sequence table) on the connection string.</summary>
        public static void RegisterPostgreSqlSequence(this ContainerBuilder builder, Func<IComponentContext, string> getConnectionString)
        {
            builder.RegisterPostgreSqlStorage();
            // The set is static and shared across builders, so access is locked. Add is false for
            // a builder seen before, so PostgreSqlSequence is registered once per builder.
            lock (_registeredBuilders)
            {
                if (_registeredBuilders.Add(builder))
                    builder.RegisterType<PostgreSqlSequence>().SingleInstance();
            }

            builder.RegisterPostgreSqlDatabaseUpdater(getConnectionString, "Sequence",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), SequenceDbScripts.V1_0_0_0));
        }
    }
}
