namespace Shared.Storage.Databases.Sql.Timelines
{
    /// <summary>The tables of change log K: Cl_Ch_K (change rows), Cl_Co_K (content), Cl_Sm_K (entity source map).</summary>
    public static class SqlChangeLogTableNameGenerator
    {
        /// <summary>
        /// The key goes into the names unchanged, so it must be valid in a table name; "A1" gives
        /// "Cl_Ch_A1".
        /// </summary>
        public const string TableNamePrefix = "Cl_";

        public static string GetChangeLogChangeTableName(string changeLogKey)
        {
            return $"{TableNamePrefix}Ch_{changeLogKey}";
        }

        public static string GetChangeLogContentTableName(string changeLogKey)
        {
            return $"{TableNamePrefix}Co_{changeLogKey}";
        }

        public static string GetEntitySourceMapTableName(string changeLogKey)
        {
            return $"{TableNamePrefix}Sm_{changeLogKey}";
        }
    }
}
