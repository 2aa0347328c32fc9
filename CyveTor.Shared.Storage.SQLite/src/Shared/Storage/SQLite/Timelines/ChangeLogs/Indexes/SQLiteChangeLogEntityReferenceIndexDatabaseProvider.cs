using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.SQLite.Timelines.ChangeLogs.Indexes
{
    /// <summary>
    /// Provides SQL scripts for SQLite change log entity reference the index database
    /// </summary>
    public class SQLiteChangeLogEntityReferenceIndexDatabaseProvider : ISqlChangeLogEntityReferenceIndexDatabaseProvider
    {
        /// <summary>
        /// Gets SQL script that selects entity identifier from an entity reference index table
        /// </summary>
        /// <param name="tableName">Entity referenced index table name</param>
        /// <returns>SQL</returns>
        public string GetEntityIdSql(string tableName)
        {
            // An entity can have one row per referencing entity, so limit 1 stops at the first
            // match; only whether the entity exists matters.
            return string.Format("select EntityId from {0} where EntityId = @EntityId limit 1", tableName);
        }

        /// <summary>
        /// Gets SQL script that creates entity index data in an entity reference index table
        /// </summary>
        /// <param name="tableName">Entity referenced index table name</param>
        /// <returns>SQL</returns>
        public string CreateEntitySql(string tableName)
        {
            return string.Format("insert into {0}(EntityId, ReferencedByEntityId) values(@EntityId, @ReferencedByEntityId)", tableName);
        }

        /// <summary>
        /// Gets SQL script that deletes entity index data from an entity reference index table
        /// </summary>
        /// <param name="tableName">Entity referenced index table name</param>
        /// <returns>SQL</returns>
        public string DeleteEntitySql(string tableName)
        {
            // Removes only this one reference pair, so GetEntityIdSql still finds the entity while
            // other referencing rows remain. If the pair is absent, no rows change.
            return string.Format("delete from {0} where EntityId = @EntityId and ReferencedByEntityId = @ReferencedByEntityId", tableName);
        }

        /// <summary>
        /// Gets SQL script that creates a table for storing entity reference index data
        /// </summary>
        /// <returns>SQL</returns>
        public string CreateIndexTableSqlScript()
        {
            return ChangeLogDbScripts.CreateEntityReferenceIndexTable;
        }
    }
}
