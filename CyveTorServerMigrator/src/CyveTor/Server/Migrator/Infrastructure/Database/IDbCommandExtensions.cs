using System.Collections.Generic;
using System.Data;
using CyveTor.Server.Migrator.Infrastructure.Numerics;

namespace CyveTor.Server.Migrator.Infrastructure.Database
{
    public static class IDbCommandExtensions
    {
        /// <summary>
        /// Null and DBNull give default(TResult), e.g. 0 for int when there is no row.
        /// </summary>
        public static TResult ExecuteScalar<TResult>(this IDbCommand command)
        {
            return ValueConverter.Convert<TResult>(command.ExecuteScalar());
        }

        /// <summary>
        /// Yields the same reader each time, so a record is valid only until the next step; the
        /// reader closes when enumeration ends or is disposed.
        /// </summary>
        public static IEnumerable<IDataRecord> Enumerate(this IDbCommand command)
        {
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    yield return reader;
                }
            }
        }

        public static IEnumerable<object[]> EnumerateValues(this IDbCommand command)
        {
            foreach (var record in command.Enumerate())
            {
                // Copies each row into a new array so the values outlive the reader's position.
                var values = new object[record.FieldCount];
                record.GetValues(values);
                yield return values;
            }
        }

        public static IDbDataParameter AddParameter(this IDbCommand command, string name, object value,
            ParameterDirection direction)
        {
            return command.AddParameter(name, value, null, direction);
        }

        public static IDbDataParameter AddParameter(this IDbCommand command, string name, object value, DbType? dbType,
            ParameterDirection direction)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // Null becomes DBNull.Value, which is ADO.NET's SQL NULL; without a dbType the
            // provider infers the type.
            parameter.Value = value ?? System.DBNull.Value;
            parameter.Direction = direction;
            if (dbType.HasValue)
            {
                parameter.DbType = dbType.Value;
            }

            command.Parameters.Add(parameter);
            return parameter;
        }
    }
}
