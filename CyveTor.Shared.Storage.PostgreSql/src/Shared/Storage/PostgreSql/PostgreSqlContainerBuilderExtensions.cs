/*
 * Registers the PostgreSQL storage singletons in an Autofac container. It also wires a versioned
 * database updater through the shared SQL updater registration, using the PostgreSQL update
 * provider factory and registry table provider.
 */
using Autofac;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.PostgreSql.DatabaseInitialization;
using Shared.Storage.PostgreSql.DatabaseRegistry;
using System;
using System.Collections.Generic;

namespace Shared.Storage.PostgreSql
{
    public static class PostgreSqlContainerBuilderExtensions
    {
        /// <summary>
        /// This set is static and never cleared, so it remembers every builder passed in. A second
        /// call with the same builder returns at once instead of registering the three types again.
        /// </summary>
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        public static void RegisterPostgreSqlStorage(this ContainerBuilder builder)
        {
            if (!_registeredBuilders.Add(builder))
                return;

            builder.RegisterType<PostgreSqlDatabaseProvider>().SingleInstance();
            builder.RegisterType<PostgreSqlDatabaseUpdateProviderFactory>().SingleInstance();
            builder.RegisterType<PostgreSqlDatabaseRegistryTableProvider>().SingleInstance();
        }

        public static void RegisterPostgreSqlDatabaseUpdater(this ContainerBuilder builder, Func<IComponentContext, string> getConnectionString, string databaseName, params ISqlDatabaseVersionUpdater[] updaters)
        {
            builder.RegisterSqlDatabaseUpdater<PostgreSqlDatabaseUpdateProviderFactory, PostgreSqlDatabaseRegistryTableProvider>(getConnectionString, databaseName, updaters);
        }
    }
}
