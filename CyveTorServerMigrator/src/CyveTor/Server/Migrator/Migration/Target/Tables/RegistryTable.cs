using CyveTor.Server.Migrator.Infrastructure.Database;

namespace CyveTor.Server.Migrator.Migration.Target.Tables
{
    public static class RegistryTable
    {
        /// <summary>
        /// Column order must match the value order in CreateDbRow, because InsertRows writes
        /// columns in this order.
        /// </summary>
        public static readonly DbTable Table = DbTable.Create(
            "Registry",
            DbColumn.Create<string>("RegistryKey"),
            DbColumn.Create<string>("Value"),
            DbColumn.Create<string>("Timestamp"),
            DbColumn.Create<System.DateTime>("UpdatedUtcTime")
        );

        public static DbRow CreateDbRow(string registryKey)
        {
            // Value starts out null, so COPY writes it as \N.
            return DbRow.Create(
                registryKey,
                null,
                RandomSequence.CreateNew().Format(),
                System.DateTime.SpecifyKind(System.DateTime.UtcNow, System.DateTimeKind.Local)
            );
        }
    }
}
