/*
 * Runs commands inside an existing transaction. CreateCommand builds each command on the
 * transaction's connection through the IDbConnection helpers, so it gets the same timeout and
 * input parameters, then binds it to the transaction. Nothing here opens, commits or rolls back;
 * the caller owns the connection state and the transaction's outcome.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;

namespace CyveTor.Server.Migrator.Infrastructure.Database
{
    public static class IDbTransactionExtensions
    {
        public static TResult ExecuteScalar<TResult>(this IDbTransaction transaction, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            using (var command = transaction.CreateCommand(sql, parameters))
            {
                return command.ExecuteScalar<TResult>();
            }
        }

        public static int ExecuteNonQuery(this IDbTransaction transaction, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            using (var command = transaction.CreateCommand(sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deferred like the connection version: the command is created on the first MoveNext and
        /// disposed when enumeration finishes or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<IDataRecord> Enumerate(this IDbTransaction transaction, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            using (var command = transaction.CreateCommand(sql, parameters))
            {
                foreach (var result in command.Enumerate())
                {
                    yield return result;
                }
            }
        }

        public static IEnumerable<object[]> EnumerateValues(this IDbTransaction transaction, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            using (var command = transaction.CreateCommand(sql, parameters))
            {
                foreach (var values in command.EnumerateValues())
                {
                    yield return values;
                }
            }
        }

        public static IDbCommand CreateCommand(this IDbTransaction transaction, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            var command = transaction.Connection.CreateCommand(sql, parameters);
            // The command comes from the connection, not the transaction, so the transaction must
            // be bound to it here.
            command.Transaction = transaction;
            return command;
        }

        public static void ExecuteScript(this IDbTransaction transaction, string script, bool ignoreErrors = false)
        {
            foreach (var cmd in ScriptHelper.GetScriptCommands(script))
            {
                try
                {
                    transaction.ExecuteNonQuery(cmd);
                }
                catch
                {
                    if (!ignoreErrors)
                    {
                        throw;
                    }
                }
            }
        }
    }
}
