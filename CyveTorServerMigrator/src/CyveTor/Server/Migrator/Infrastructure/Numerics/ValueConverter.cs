using System;
using System.Globalization;

namespace CyveTor.Server.Migrator.Infrastructure.Numerics
{
    public static class ValueConverter
    {
        // Converts a database scalar (e.g. the long of "select count(*)") to the requested type.
        public static T Convert<T>(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return default(T);
            }

            // A value that is already of type T is returned without conversion.
            if (value is T typed)
            {
                return typed;
            }

            // ChangeType cannot target Nullable<>, so int? converts through int, e.g. a long 5
            // becomes 5.
            var targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)System.Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        }
    }
}
