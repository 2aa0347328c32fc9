using System;
using System.Collections.Generic;
using Autofac;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public static class SqlDatabaseContainerBuilderExtensions
    {
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        /// <summary>Registers the steps of one database on one connection string for DatabaseUpdateRunner.</summary>
        public static void RegisterSqlDatabaseUpdater<TUpdaterProviderFactory, TRegistryTableProvider>(this ContainerBuilder builder,
            Func<IComponentContext, string> getConnectionString, string databaseName, params ISqlDatabaseVersionUpdater[] updaters)
            where TUpdaterProviderFactory : ISqlDatabaseUpdaterProviderFactory
            where TRegistryTableProvider : ISqlDatabaseRegistryTableProvider
        {
            // The runner is registered once per builder, even when several databases are
            // registered. The set is static and keeps every builder passed in.
            lock (_registeredBuilders)
            {
                if (_registeredBuilders.Add(builder))
                    builder.RegisterType<DatabaseUpdateRunner>().SingleInstance();
            }

            // Autofac hands these registrations to the runner's IEnumerable in registration order,
            // so databases update in the order registered. The connection string is read only at
            // resolution.
            builder.Register(c => new SqlDatabaseUpdater(databaseName,
                    c.Resolve<TUpdaterProviderFactory>().Create(getConnectionString(c)),
                    c.Resolve<TRegistryTableProvider>(),
                    updaters))
                .SingleInstance();
        }
    }
}
