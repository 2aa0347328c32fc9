/*
 * Registers the SQLite infrastructure once per container builder. It first loads sibling
 * assemblies whose file names extend this assembly's name. It then scans all loaded assemblies for
 * exactly one concrete ISQLiteDatabaseProvider and registers it with the shared SQLite provider,
 * update provider factory and registry table provider as singletons. It also offers a shorthand
 * that registers a database updater using those SQLite types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Builder;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.SQLite.DatabaseInitialization;
using Shared.Storage.SQLite.DatabaseRegistry;

namespace Shared.Storage.SQLite
{
    public static class SQLiteContainerBuilderExtensions
    {
        /// <summary>
        /// Builders that RegisterSQLiteStorage has already handled. Several service providers call
        /// it on the same builder, and the registrations must be added only once.
        /// </summary>
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        public static void RegisterSQLiteStorage(this ContainerBuilder builder)
        {
            // HashSet.Add returns false for a builder already present, so repeat calls do nothing.
            if (_registeredBuilders.Add(builder))
            {
                // This must run before the scan, which sees only assemblies already loaded into
                // the AppDomain. Dynamic assemblies are skipped in the scan.
                LoadPlatformSpecificSQLiteAssemblies();

                Type[] databaseProviderTypes = AppDomain.CurrentDomain.GetAssemblies()
                                                        .Where(a => !a.IsDynamic)
                                                        .SelectMany(a => a.GetTypes())
                                                        .Where(t => t.IsClass && !t.IsAbstract && t.ImplementsInterface<ISQLiteDatabaseProvider>())
                                                        .ToArray();

                // Zero or more than one implementation throws. The error for more than one lists
                // every full type name found.
                if (databaseProviderTypes.Length == 0)
                {
                    throw new InvalidOperationException("Platform specific SQLite provider not found");
                }

                if (databaseProviderTypes.Length > 1)
                {
                    throw new InvalidOperationException(String.Format("Multiple platform specific SQLite providers found: {0}", String.Join(", ", databaseProviderTypes.Select(t => t.FullName))));
                }

                builder.RegisterType(databaseProviderTypes.Single()).As<ISQLiteDatabaseProvider>().SingleInstance();
                builder.RegisterType<SQLiteDatabaseProvider>().SingleInstance();
                builder.RegisterType<SQLiteDatabaseUpdateProviderFactory>().SingleInstance();
                builder.RegisterType<SQLiteDatabaseRegistryTableProvider>().SingleInstance();
            }
        }

        private static void LoadPlatformSpecificSQLiteAssemblies()
        {
            // The search pattern is this assembly's name plus ".*" plus its extension. For
            // example, "Foo.dll" in its folder gives "Foo.*.dll", which matches "Foo.Bar.dll".
            string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string executingAssemblyNameWithoutExtension = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
            string executingAssemblyExtension = Path.GetExtension(Assembly.GetExecutingAssembly().Location);

            string[] platformSpecificAssemblyPaths = Directory.GetFiles(currentDirectory, executingAssemblyNameWithoutExtension + ".*" + executingAssemblyExtension);

            if (platformSpecificAssemblyPaths.Any())
            {
                // Paths are compared ignoring case, so a file already loaded under a path that
                // differs only in case is not loaded a second time.
                var appDomainAssemblyPaths = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).Select(a => a.Location).ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (string platformSpecificAssemblyPath in platformSpecificAssemblyPaths.Where(f => !appDomainAssemblyPaths.Contains(f)))
                {
                    Assembly.LoadFile(platformSpecificAssemblyPath);
                }
            }
        }

        public static void RegisterDatabaseUpdater(this ContainerBuilder builder, Func<IComponentContext, string> getConnectionString, string databaseName, params ISqlDatabaseVersionUpdater[] updaters)
        {
            // Passes the SQLite update provider factory and registry table provider types, which
            // RegisterSQLiteStorage registers.
            builder.RegisterSqlDatabaseUpdater<SQLiteDatabaseUpdateProviderFactory, SQLiteDatabaseRegistryTableProvider>(getConnectionString, databaseName, updaters);
        }
    }
}
