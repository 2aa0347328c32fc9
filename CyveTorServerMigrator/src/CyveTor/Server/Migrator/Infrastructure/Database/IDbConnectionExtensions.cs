/*
 * Extension methods that run ADO.NET work on an IDbConnection. They open the connection only when
 * it is not already open, and close it again only if they opened it. Most helpers go through
 * ExecuteWithOpenConnection, so a caller that keeps the connection open gets one session across
 * many calls. CreateCommand gives every command a 180-second timeout through SetCommandTimeout and
 * binds its parameters as inputs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyveTor.Server.Migrator.Infrastructure.Numerics;

namespace CyveTor.Server.Migrator.Infrastructure.Database
{
    public static class IDbConnectionExtensions
    {
        /// <summary>
        /// Wraps the action in the void overload and carries its return value out through the
        /// captured local.
        /// </summary>
        public static TResult ExecuteWithOpenConnection<TResult>(this IDbConnection connection,
            Func<TResult> action)
        {
            TResult result = default(TResult);
            connection.ExecuteWithOpenConnection(() => { result = action(); });
            return result;
        }

        public static void ExecuteWithOpenConnection(this IDbConnection connection, Action action)
        {
            // Records whether this call did the opening, so a connection that was already open is
            // left open for its owner.
            bool close = false;
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
                close = true;
            }

            try
            {
                action();
            }
            finally
            {
                // Runs in finally, so a connection opened here is closed even when the action
                // throws.
                if (close)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Runs the action inside a new transaction and commits only after the action returns. If
        /// the action throws, the transaction is disposed without Commit and the exception
        /// propagates.
        /// </summary>
        public static void ExecuteTransaction(this IDbConnection connection, Action<IDbTransaction> action)
        {
            connection.ExecuteWithOpenConnection(() =>
            {
                using (var transaction = connection.BeginTransaction())
                {
                    action(transaction);
                    transaction.Commit();
                }
            });
        }

        public static T ExecuteTransaction<T>(this IDbConnection connection, Func<IDbTransaction, T> action)
        {
            T result = default(T);
            connection.ExecuteTransaction(t => { result = action(t); });
            return result;
        }

        public static TResult ExecuteScalar<TResult>(this IDbConnection connection, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            return connection.ExecuteWithOpenConnection<TResult>(() =>
            {
                using (var command = connection.CreateCommand(sql, parameters))
                {
                    return command.ExecuteScalar<TResult>();
                }
            });
        }

        public static int ExecuteNonQuery(this IDbConnection connection, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            return connection.ExecuteWithOpenConnection(() =>
            {
                using (var command = connection.CreateCommand(sql, parameters))
                {
                    return command.ExecuteNonQuery();
                }
            });
        }

        /// <summary>
        /// Joins each group produced by Batch(maxBatchSize) with newlines into one command text and
        /// sums the counts those commands return. Unless the caller opened the connection, each
        /// group opens and closes it again.
        /// </summary>
        public static int ExecuteNonQuery(this IDbConnection connection, IEnumerable<string> queries,
            int maxBatchSize)
        {
            return queries
                .Batch(maxBatchSize)
                .Sum(batchQueries => connection.ExecuteNonQuery(string.Join(Environment.NewLine, batchQueries)));
        }

        /// <summary>
        /// This is an iterator, so nothing runs, not even Open, until the first MoveNext. The
        /// finally block, and with it Close, runs when enumeration ends or the enumerator is
        /// disposed.
        /// </summary>
        public static IEnumerable<IDataRecord> Enumerate(this IDbConnection connection, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            bool close = false;
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
                close = true;
            }

            try
            {
                using (var command = connection.CreateCommand(sql, parameters))
                {
                    foreach (var result in command.Enumerate())
                    {
                        yield return result;
                    }
                }
            }
            finally
            {
                if (close)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Copies each record into a fresh array, so a yielded array stays valid after enumeration
        /// moves on.
        /// </summary>
        public static IEnumerable<object[]> EnumerateValues(this IDbConnection connection, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            foreach (var result in connection.Enumerate(sql, parameters))
            {
                var values = new object[result.FieldCount];
                result.GetValues(values);
                yield return values;
            }
        }

        public static IDbCommand CreateCommand(this IDbConnection connection, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            var result = connection.CreateCommand();
            result.CommandText = sql;
            result.SetCommandTimeout(180);
            // A null parameters array adds nothing; otherwise each pair becomes an input parameter
            // named by its key.
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    result.AddParameter(parameter.Key, parameter.Value, ParameterDirection.Input);
                }
            }

            return result;
        }

        public static IDbCommand CreateCommand(this IDbConnection connection, string sql,
            params Tuple<string, object, DbType?>[] parameters)
        {
            var result = connection.CreateCommand();
            result.CommandText = sql;
            result.SetCommandTimeout(180);
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    result.AddParameter(parameter.Item1, parameter.Item2, parameter.Item3, ParameterDirection.Input);
                }
            }

            return result;
        }

        public static void ExecuteScript(this IDbConnection connection, string script)
        {
            // Opening once around the loop lets every script command reuse the same connection
            // instead of opening it per command. A failing command stops the rest.
            connection.ExecuteWithOpenConnection(() =>
            {
                ScriptHelper.GetScriptCommands(script).Each(cmd =>
                {
                    connection.ExecuteNonQuery(cmd);
                });
            });
        }

        /// <summary>
        /// Command types whose CommandTimeout setter threw ArgumentException; the dictionary serves
        /// as a thread-safe set and its bool value is never read.
        /// </summary>
        static readonly ConcurrentDictionary<Type, bool> _commandTypesWithoutTimeoutSupport =
            new ConcurrentDictionary<Type, bool>();

        public static void SetCommandTimeout(this IDbCommand command, int timeoutInSeconds)
        {
            if (timeoutInSeconds < 0)
            {
                throw new ArgumentException("Command timeout cannot be less than 0.", "timeoutInSeconds");
            }

            // Once a type is recorded, the setter is not tried again for it.
            if (_commandTypesWithoutTimeoutSupport.ContainsKey(command.GetType()))
            {
                return;
            }

            try
            {
                command.CommandTimeout = timeoutInSeconds;
            }
            catch (ArgumentException)
            {
                // The failure is recorded rather than rethrown, so the command keeps its existing
                // timeout.
                _commandTypesWithoutTimeoutSupport.GetOrAdd(command.GetType(), t => true);
            }
        }
    }
}
