using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>The Registry table: RegistryKey, Value, Timestamp, UpdatedUtcTime.</summary>
    public interface ISqlDatabaseRegistryTableProvider
    {
        DbTable RegistryTable { get; }

        /// <summary>
        /// Runs on every update before the keys are read, so the statement must succeed when the
        /// table already exists.
        /// </summary>
        string CreateRegistryTableSql();

        /// <summary>The keys that start with @KeyPrefix.</summary>
        string GetRegistryKeysSql();
    }
}
