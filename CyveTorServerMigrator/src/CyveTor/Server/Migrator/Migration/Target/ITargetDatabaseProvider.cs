/*
 * Target-database contract: it opens connections and transactions, checks whether tables exist and
 * inserts DbRow values into a DbTable within the caller's transaction. For each change log,
 * identified by changeLogKey, it supplies the names and creation scripts of three tables. Three
 * more scripts create the registry, sequence and document databases.
 */
using System.Data;
using CyveTor.Server.Migrator.Infrastructure.Database;

namespace CyveTor.Server.Migrator.Migration.Target
{
    public interface ITargetDatabaseProvider
    {
        IDbConnection OpenConnection();
        IDbTransaction BeginTransaction(IDbConnection connection);

        bool TableExists(IDbConnection connection, string tableName);

        void InsertRows(IDbTransaction transaction, DbTable table, params DbRow[] rows);

        string GetCreateChangeLogChangeTableScript(string changeLogKey);

        string GetCreateChangeLogContentTableScript(string changeLogKey);

        string GetCreateEntitySourceMapTableScript(string changeLogKey);

        string GetChangeLogChangeTableName(string changeLogKey);

        string GetChangeLogContentTableName(string changeLogKey);

        string GetEntitySourceMapTableName(string changeLogKey);

        string GetCreateDatabaseRegistryScript();

        string GetCreateSequenceDatabaseScript();

        string GetCreateDocumentDatabaseScript();
    }
}
