/*
 * Registers the SQL Server document database in an Autofac container: shared SQL Server storage,
 * the sequence, the document database provider and the versioned schema updaters for the Document
 * database. The connection string is resolved later through the supplied function.
 */
using System;
using System.Collections.Generic;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.MsSql.Sequences;
using Shared.Storage.Databases;
using Autofac;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.MsSql.DocumentDb.Sql;

namespace Shared.Storage.MsSql.DocumentDb
{
    public static class MsSqlDocumentDatabaseContainerBuilderExtensions
    {
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();


        public static void RegisterMsSqlDocumentDatabase(this ContainerBuilder builder, Func<IComponentContext, string> getConnectionString)
        {
            builder.RegisterMsSqlStorage();
            builder.RegisterMsSqlSequence(getConnectionString);

            // The static set lets a second call on the same builder skip registering the provider
            // again, though the storage and sequence registrations above run on every call.
            if (_registeredBuilders.Add(builder))
            {
                builder.RegisterType<MsSqlDocumentDatabaseProvider>().SingleInstance();
            }

            builder.RegisterMsSqlDatabaseUpdater(
                getConnectionString,
                "Document",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), DocumentDbScripts.V1_0_0_0, null),
                new SqlDocumentDbVersionUpdater_1_0_1_0("[Key]"),
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 2, 0), null, DocumentDbScripts.V1_0_2_0),
                new SqlDocumentDbVersionUpdater_1_0_3_0("[Key]"),
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 4, 0), null, DocumentDbScripts.V1_0_4_0)
                );            
        }
    }
}
