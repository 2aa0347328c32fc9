/*
 * Describes a four-column table that maps an entity type id and a source id string to an integer
 * entity id and its current change sequence; callers choose the table name.
 */
using CyveTor.Server.Migrator.Infrastructure.Database;

namespace CyveTor.Server.Migrator.Migration.Target.Tables
{
    public static class EntitySourceMapTable
    {
        private static readonly DbColumn[] EntitySourceMapTableColumns =
        {
            DbColumn.Create<int>("EntityTypeId"),
            DbColumn.Create<string>("EntitySourceId"),
            DbColumn.Create<int>("EntityId"),
            DbColumn.Create<int>("CurrentChangeSequence")
        };

        public static DbTable Table(string tableName)
        {
            return DbTable.Create(tableName, EntitySourceMapTableColumns);
        }
    }
}
