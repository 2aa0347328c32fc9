/*
 * Builds SQL table names for one change log key by joining a fixed prefix, a two-letter table kind
 * and the key.
 */
namespace CyveTor.Server.Migrator.Migration.Target
{
    public static class SqlChangeLogTableNameGenerator
    {
        public static readonly string TableNamePrefix = "Cl_";

        public static string GetChangeLogChangeTableName(string changeLogKey)
        {
            return GetChangeLogTableName("Ch", changeLogKey);
        }

        public static string GetChangeLogContentTableName(string changeLogKey)
        {
            return GetChangeLogTableName("Co", changeLogKey);
        }

        public static string GetEntitySourceMapTableName(string changeLogKey)
        {
            return GetChangeLogTableName("Sm", changeLogKey);
        }

        /// <summary>
        /// For example, kind "Ch" with key "abc" gives "Cl_Ch_abc"; the key is appended exactly as
        /// given.
        /// </summary>
        private static string GetChangeLogTableName(string tableName, string changeLogKey)
        {
            return TableNamePrefix + tableName + "_" + changeLogKey;
        }
    }
}
