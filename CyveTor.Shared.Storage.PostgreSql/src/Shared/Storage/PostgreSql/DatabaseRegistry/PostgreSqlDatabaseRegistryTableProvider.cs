using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.PostgreSql.DatabaseRegistry
{
    /// <summary>
    /// Registry storage in PostgreSQL. Every column is stored as a string, including the two time
    /// columns.
    /// </summary>
    public class PostgreSqlDatabaseRegistryTableProvider : ISqlDatabaseRegistryTableProvider
    {
        public DbTable RegistryTable { get; } = DbTable.Create("Registry",
            DbColumn.Create<string>("RegistryKey"),
            DbColumn.Create<string>("Value"),
            DbColumn.Create<string>("Timestamp"),
            DbColumn.Create<string>("UpdatedUtcTime"));

        public string CreateRegistryTableSql()
        {
            return RegistryDbScripts.CreateRegistryTable;
        }

        public string GetRegistryKeysSql()
        {
            // The prefix is matched with left/length rather than LIKE, so a '%' or '_' in the
            // prefix is taken literally. An empty prefix matches every key. A null prefix matches
            // none.
            return "select RegistryKey from Registry where left(RegistryKey, length(@KeyPrefix)) = @KeyPrefix";
        }
    }
}
