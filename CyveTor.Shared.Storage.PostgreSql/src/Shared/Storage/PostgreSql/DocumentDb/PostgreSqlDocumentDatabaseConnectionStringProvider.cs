/*
 * Reads the "Document" connection string from the app settings snapshot once, at construction, and
 * exposes it through ConnectionString for the SQL document database.
 */
using System;
using Oblatix.CyveTor.Shared;
using Npgsql;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.PostgreSql.DocumentDb
{
    public class PostgreSqlDocumentDatabaseConnectionStringProvider : ISqlDocumentDatabaseConnectionStringProvider
    {
        public string ConnectionString { get; }

        public PostgreSqlDocumentDatabaseConnectionStringProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            ConnectionString = appSettingsSnapshot.GetConnectionString("Document", DatabaseTypes.Other);
            // A missing setting fails construction, so the provider never exists with a null
            // ConnectionString.
            if (ConnectionString == null) throw new InvalidOperationException("Sql Server connection string missing at document.database.connectionString");
        }         
    }
}
