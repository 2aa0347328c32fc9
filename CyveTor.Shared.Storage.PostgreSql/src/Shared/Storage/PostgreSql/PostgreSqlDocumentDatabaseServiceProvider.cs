/*
 * Registers the services for the PostgreSQL document-database kind named in the attribute. These
 * are the shared storage types, the document database bound to the configured connection string,
 * and a singleton DocumentDatabase. That singleton combines the database provider, a
 * SqlDocumentDatabase over the document provider and sequence, and the connection string.
 * Connection strings are read from the provider when the lambdas run at resolve time.
 */
using Autofac;
using Autofac.Core;
using Shared.Storage.Databases;
using Shared.Storage.PostgreSql.DocumentDb;
using Shared.Storage.PostgreSql.Sequences;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.PostgreSql
{
    [DatabaseServiceProvider("PostgreSql", "Document")]
    public class PostgreSqlDocumentDatabaseServiceProvider : IDatabaseServiceProvider
    {
        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterPostgreSqlStorage();
            builder.RegisterPostgreSqlDocumentDatabase((c) => c.Resolve<PostgreSqlDocumentDatabaseConnectionStringProvider>().ConnectionString);
            builder.RegisterType<PostgreSqlDocumentDatabaseConnectionStringProvider>().SingleInstance();
            builder.Register((c) =>
                new DocumentDatabase(c.Resolve<PostgreSqlDatabaseProvider>(), new SqlDocumentDatabase(c.Resolve<PostgreSqlDocumentDatabaseProvider>(), c.Resolve<PostgreSqlSequence>()),
                    c.Resolve<PostgreSqlDocumentDatabaseConnectionStringProvider>().ConnectionString)).SingleInstance();
        }
    }
}
