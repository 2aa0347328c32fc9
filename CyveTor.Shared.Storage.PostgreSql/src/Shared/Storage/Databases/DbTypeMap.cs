using System;
using System.Collections.Generic;
using System.Data;

namespace Shared.Storage.Databases
{
    public static class DbTypeMap
    {
        /// <summary>
        /// Only exact types match. A nullable int or a subclass finds no entry and gets null.
        /// </summary>
        private static readonly Dictionary<Type, DbType> _dbTypes = new Dictionary<Type, DbType>
        {
            { typeof(string), DbType.String },
            { typeof(int), DbType.Int32 },
            { typeof(long), DbType.Int64 },
            { typeof(byte), DbType.Byte },
            { typeof(bool), DbType.Boolean },
            { typeof(DateTime), DbType.DateTime },
            { typeof(byte[]), DbType.Binary }
        };

        /// <summary>The DbType of a value's type; null lets the database driver choose (e.g. a JsonDocument for a json column).</summary>
        public static DbType? GetDbType(Type type)
        {
            return _dbTypes.TryGetValue(type, out var dbType) ? dbType : null;
        }
    }
}
