using CyveTor.Server.Migrator.Infrastructure.Database;

namespace CyveTor.Server.Migrator.Migration.Target.Tables
{
    public static class SequenceTable
    {
        /// <summary>
        /// Value is declared as a string column.
        /// </summary>
        public static readonly DbTable Table = DbTable.Create(
            "Sequence",
            DbColumn.Create<string>("Name"),
            DbColumn.Create<string>("Value")
        );

        public static DbRow CreateDbRow(string name, int value)
        {
            // The int is written as plain decimal digits into the string Value column.
            return DbRow.Create(name, value);
        }
    }
}
