/*
 * Builds SQL Server statements for a table pairing each EntityId with the ids that reference it;
 * the table name is placed into the text, while the ids are bound as parameters.
 */
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.MsSql.Timelines.ChangeLogs.Indexes
{
    public class MsSqlChangeLogEntityReferenceIndexDatabaseProvider : ISqlChangeLogEntityReferenceIndexDatabaseProvider
    {
        /// <summary>
        /// top 1 makes this an existence check even when many rows share the EntityId.
        /// </summary>
        public string GetEntityIdSql(string tableName) => 
            $@"select top 1 EntityId from {tableName} where EntityId = @EntityId";

        public string CreateEntitySql(string tableName) => 
            $@"insert into {tableName}(EntityId, ReferencedByEntityId) values(@EntityId, @ReferencedByEntityId)";

        /// <summary>
        /// Both ids must match, so only that one pairing is removed.
        /// </summary>
        public string DeleteEntitySql(string tableName) => 
            $@"delete from {tableName} where EntityId = @EntityId and ReferencedByEntityId = @ReferencedByEntityId";

        public string CreateIndexTableSqlScript() => 
            ChangeLogDbScripts.CreateEntityReferenceIndexTable;
    }
}
