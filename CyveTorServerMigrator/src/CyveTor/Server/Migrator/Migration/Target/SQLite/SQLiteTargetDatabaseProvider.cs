using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using CyveTor.Server.Migrator.Infrastructure.Database;
using CyveTor.Server.Migrator.Infrastructure.Settings;
using CyveTor.Server.Migrator.Migration.Target.Tables;

namespace CyveTor.Server.Migrator.Migration.Target.SQLite
{
    /// <summary>
    /// A target database on SQLite. The connection string comes from the "connectionString"
    /// setting.
    /// </summary>
    public class SQLiteTargetDatabaseProvider : ITargetDatabaseProvider
    {
        private readonly string _connectionString;

        public SQLiteTargetDatabaseProvider(DynamicSettings settings)
        {
            _connectionString = settings.Get<string>("connectionString");
        }

        public IDbConnection OpenConnection()
        {
            var connection = new SQLiteConnection
            {
                ConnectionString = _connectionString,
            };

            // A failed Open disposes the connection before rethrowing. On success the caller owns
            // the open connection.
            try
            {
                connection.Open();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        public IDbTransaction BeginTransaction(IDbConnection connection)
        {
            return connection.BeginTransaction();
        }

        public bool TableExists(IDbConnection connection, string tableName)
        {
            // The count of matching sqlite_master rows converts to true when the table exists.
            return connection.ExecuteScalar<bool>(
                "select count() from sqlite_master where type='table' and name=@tableName",
                new KeyValuePair<string, object>("tableName", tableName)
            );
        }

        public void InsertRows(IDbTransaction transaction, DbTable table, params DbRow[] rows)
        {
            var commandText = string.Join(";", rows.Select((_, i) => CreateInsertSql(table, i)));
            using (var command = transaction.CreateCommand(commandText, CreateInsertCommandParameters(table.Columns, rows.Length)))
            {
                var rowIndex = 0;

                foreach (var row in rows)
                {
                    for (int i = 0; i < row.Count; i++)
                    {
                        ((IDbDataParameter)command.Parameters[table.Columns.Length * rowIndex + i]).Value = row[i] ?? DBNull.Value;
                    }

                    rowIndex++;
                }

                command.ExecuteNonQuery();
            }
        }

        protected string CreateInsertSql(DbTable table, int index)
        {
            return string.Format("insert into {0}({1}) ", table.Name, string.Join(",", table.Columns.Select(c => c.Name)))
                + string.Format("values ({0})", string.Join(",", table.Columns.Select(c => "@" + c.Name + index)));
        }

        /// <summary>
        /// Every parameter starts null. InsertRows fills in the values before executing.
        /// </summary>
        protected KeyValuePair<string, object>[] CreateInsertCommandParameters(DbColumn[] columns, int count)
        {
            return Enumerable.Range(0, count)
                .SelectMany(i => columns.Select(c => new KeyValuePair<string, object>(c.Name + i, null)))
                .ToArray();
        }

        public string GetCreateChangeLogChangeTableScript(string changeLogKey)
        {
            // Replaces every {TableName} placeholder with this change log's table name. The same
            // applies to the other Create scripts below.
            return SQLiteScripts.CreateChangeLogChangeTable.Replace("{TableName}", GetChangeLogChangeTableName(changeLogKey));
        }

        public string GetCreateChangeLogContentTableScript(string changeLogKey)
        {
            return SQLiteScripts.CreateChangeLogContentTable.Replace("{TableName}", GetChangeLogContentTableName(changeLogKey));
        }

        public string GetCreateEntitySourceMapTableScript(string changeLogKey)
        {
            return SQLiteScripts.CreateEntitySourceMapTable.Replace("{TableName}", GetEntitySourceMapTableName(changeLogKey));
        }

        public string GetChangeLogChangeTableName(string changeLogKey)
        {
            return SqlChangeLogTableNameGenerator.GetChangeLogChangeTableName(changeLogKey);
        }

        public string GetChangeLogContentTableName(string changeLogKey)
        {
            return SqlChangeLogTableNameGenerator.GetChangeLogContentTableName(changeLogKey);
        }

        public string GetEntitySourceMapTableName(string changeLogKey)
        {
            return SqlChangeLogTableNameGenerator.GetEntitySourceMapTableName(changeLogKey);
        }

        public string GetCreateDatabaseRegistryScript()
        {
            return SQLiteScripts.CreateDatabaseRegistry;
        }

        public string GetCreateSequenceDatabaseScript()
        {
            return SQLiteScripts.CreateSequenceDatabase;
        }

        public string GetCreateDocumentDatabaseScript()
        {
            return SQLiteScripts.CreateDocumentDatabase;
        }
    }
}
