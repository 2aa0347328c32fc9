using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
    /// <summary>Runs commands on one open connection (and transaction, when there is one).</summary>
    public abstract class DatabaseQueryable : IDatabaseQueryable
    {
        private readonly Func<Type, DbType?> _getDbType;

        public ISqlDatabase Database { get; }

        public DbConnection Connection { get; }

        protected DbTransaction Transaction { get; }

        protected DatabaseQueryable(ISqlDatabase database, DbConnection connection, DbTransaction transaction, Func<Type, DbType?> getDbType)
        {
            Database = database;
            Connection = connection;
            Transaction = transaction;
            _getDbType = getDbType;
        }

        public async Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                // DBNull becomes null, so callers check only for null; a query with no rows also
                // gives null.
                return value == DBNull.Value ? null : value;
            }
        }

        public async Task<DbRow[]> ExecuteQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            // All rows are read into memory before the reader and command are disposed.
            using (var command = CreateCommand(sql, parameters))
            using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                var rows = new List<DbRow>();
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    // Values keep the reader's column order, with DBNull mapped to null.
                    rows.Add(new DbRow(values.Select(v => v == DBNull.Value ? null : v).ToArray()));
                }
                return rows.ToArray();
            }
        }

        private DbCommand CreateCommand(string sql, DbQueryParameter[] parameters)
        {
            var command = Connection.CreateCommand();
            command.CommandText = sql;
            // Null for a plain connection, so the command runs outside any transaction.
            command.Transaction = Transaction;
            // Null parameters mean the command has no parameters.
            foreach (var parameter in parameters ?? Array.Empty<DbQueryParameter>())
            {
                var dbParameter = command.CreateParameter();
                dbParameter.ParameterName = parameter.Name;
                // A null value is sent as DBNull, and its DbType is left unset because it has no
                // runtime type.
                dbParameter.Value = parameter.Value ?? DBNull.Value;
                var dbType = parameter.Value == null ? null : _getDbType(parameter.Value.GetType());
                // _getDbType may return null for a type; the provider then infers the DbType from
                // the value.
                if (dbType != null)
                    dbParameter.DbType = dbType.Value;
                command.Parameters.Add(dbParameter);
            }
            return command;
        }
    }
}
