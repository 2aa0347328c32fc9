using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using CyveTor.Server.Migrator.Infrastructure.Database;
using CyveTor.Server.Migrator.Infrastructure.Settings;
using CyveTor.Server.Migrator.Migration.Target.Tables;
using Npgsql;

namespace CyveTor.Server.Migrator.Migration.Target.PostgreSql
{
    /// <summary>
    /// Writes migrated data to PostgreSQL, using COPY text import for bulk rows.
    /// </summary>
    public class PostgreSqlTargetDatabaseProvider : ITargetDatabaseProvider
    {
        private readonly string _connectionString;

        public PostgreSqlTargetDatabaseProvider(DynamicSettings settings)
        {
            _connectionString = settings.Get<string>("connectionString");
        }

        public IDbConnection OpenConnection()
        {
            var connection = new NpgsqlConnection(_connectionString);

            try
            {
                connection.Open();
                return connection;
            }
            catch
            {
                // Dispose a connection that failed to open so it is not leaked, then rethrow with
                // the original stack.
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
            // Matches names case-insensitively, because unquoted identifiers fold to lower case in
            // PostgreSQL. Views and tables outside the public schema do not count.
            return connection.ExecuteScalar<bool>(
                "select count(*) from information_schema.tables where table_schema='public' and table_type <> 'view' and lower(table_name) = lower(@tableName)",
                new KeyValuePair<string, object>("tableName", tableName)
            );
        }

        public void InsertRows(IDbTransaction transaction, DbTable table, params DbRow[] rows)
        {
            var connection = (NpgsqlConnection)transaction.Connection;

            // An empty batch returns before any COPY is started.
            if (!rows.Any())
            {
                return;
            }

            // Names go in unquoted, so PostgreSQL folds them to lower case. Each row's values must
            // follow this column order.
            var commandText = string.Format("copy {0}({1}) from stdin", table.Name, string.Join(",", table.Columns.Select(c => c.Name)));

            using (var writer = connection.BeginTextImport(commandText))
            {
                foreach (var row in rows)
                {
                    // One line per row, with values separated by tabs in COPY text format.
                    writer.Write(string.Format("{0}\n", string.Join("\t", row.Select(CreateTextValue))));
                }

                // Closing the writer ends the COPY so the rows become part of the transaction.
                writer.Close();
            }
        }

        public string GetCreateChangeLogChangeTableScript(string changeLogKey)
        {
            return PostgreSqlScripts.CreateChangeLogChangeTable.Replace("{TableName}", GetChangeLogChangeTableName(changeLogKey));
        }

        public string GetCreateChangeLogContentTableScript(string changeLogKey)
        {
            return PostgreSqlScripts.CreateChangeLogContentTable.Replace("{TableName}", GetChangeLogContentTableName(changeLogKey));
        }

        public string GetCreateEntitySourceMapTableScript(string changeLogKey)
        {
            return PostgreSqlScripts.CreateEntitySourceMapTable.Replace("{TableName}", GetEntitySourceMapTableName(changeLogKey));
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
            return PostgreSqlScripts.CreateDatabaseRegistry;
        }

        public string GetCreateSequenceDatabaseScript()
        {
            return PostgreSqlScripts.CreateSequenceDatabase;
        }

        public string GetCreateDocumentDatabaseScript()
        {
            return PostgreSqlScripts.CreateDocumentDatabase;
        }

        /// <summary>
        /// Converts one value to COPY text format. Types not listed here throw.
        /// </summary>
        private string CreateTextValue(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                // \N is how COPY text format writes NULL.
                return @"\N";
            }

            // Only byte, int and long are accepted; short, decimal or double fall through to the
            // exception.
            if (value is byte || value is int || value is long)
            {
                return value.ToString();
            }

            if (value is DateTime)
            {
                // Round-trip format keeps fractional seconds. Utc adds Z, Local adds an offset,
                // and Unspecified adds nothing.
                return ((DateTime)value).ToString("o");
            }

            if (value is string)
            {
                // Backslash must be escaped first, or the backslashes added by the later escapes
                // would be doubled again. A tab becomes \t.
                return ((string)value)
                    .Replace("\\", "\\\\")
                    .Replace("\b", "\\b")
                    .Replace("\f", "\\f")
                    .Replace("\n", "\\n")
                    .Replace("\r", "\\r")
                    .Replace("\t", "\\t")
                    .Replace("\v", "\\v");
            }

            if (value is bool)
            {
                // t and f are PostgreSQL's boolean literals.
                return (bool)value ? "t" : "f";
            }

            if (value is byte[])
            {
                // COPY unescapes the doubled backslash, so the server sees the bytea hex prefix
                // \x. For example, {0x0A, 0xFF} is written as \\x0AFF.
                return string.Format(@"\\x{0}", ToHexString((byte[])value));
            }

            throw new InvalidOperationException(string.Format("Unsupported type: {0}", value.GetType().Name));
        }

        /// <summary>
        /// Two upper-case hex digits per byte, so the builder is sized to twice the byte count.
        /// </summary>
        private string ToHexString(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);

            foreach (var b in bytes)
            {
                sb.Append(b.ToString("X2"));
            }

            return sb.ToString();
        }
    }
}
