/*
 * Describes a table with integer LastSequence and ContentId columns; each call supplies the table
 * name, and every table built shares the one column set.
 */
using CyveTor.Server.Migrator.Infrastructure.Database;

namespace CyveTor.Server.Migrator.Migration.Target.Tables
{
    public static class ChangeLogChangeTable
    {
        private static readonly DbColumn[] ChangeLogChangeTableColumns =
        {
            DbColumn.Create<int>("LastSequence"),
            DbColumn.Create<int>("ContentId")
        };

        public static DbTable Table(string tableName)
        {
            return DbTable.Create(tableName, ChangeLogChangeTableColumns);
        }
    }
}
