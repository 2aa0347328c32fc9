/*
 * Asks the application settings snapshot for the Document connection string once, at construction.
 * It throws an InvalidOperationException when none is found, so any instance that is built holds a
 * non-null ConnectionString.
 */
using System.Data.SqlClient;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Databases;
using System;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.MsSql.DocumentDb
{
    public class MsSqlDocumentDatabaseConnectionStringProvider : ISqlDocumentDatabaseConnectionStringProvider
    {
        public string ConnectionString { get; }

        public MsSqlDocumentDatabaseConnectionStringProvider(Oblatix.CyveTor.Shared.IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            ConnectionString = appSettingsSnapshot.GetConnectionString("Document", DatabaseTypes.Other);
            if (ConnectionString == null)
            {
                throw new InvalidOperationException("Sql Server connection string missing at document.database.connectionString");
            }
        }
    }
}
