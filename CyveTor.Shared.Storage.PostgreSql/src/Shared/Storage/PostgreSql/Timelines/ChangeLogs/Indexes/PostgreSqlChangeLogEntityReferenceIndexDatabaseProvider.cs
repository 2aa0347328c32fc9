/*
 * Builds PostgreSQL statements for a table pairing an entity with the entities that reference it;
 * table names are spliced in, values bound as parameters.
 */
namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs.Indexes
{
    public class PostgreSqlChangeLogEntityReferenceIndexDatabaseProvider : Storage.Databases.Sql.Timelines.Indexes.ISqlChangeLogEntityReferenceIndexDatabaseProvider
    {
        public string GetEntityIdSql(string tableName)
        {
            // Limit 1 stops at the first match, so any row means the entity has at least one
            // reference.
            return $"select EntityId from {tableName} where EntityId = @EntityId limit 1";
        }

        public string CreateEntitySql(string tableName)
        {
            return $"insert into {tableName}(EntityId, ReferencedByEntityId) values(@EntityId, @ReferencedByEntityId)";
        }

        public string DeleteEntitySql(string tableName)
        {
            // Matching both ids removes only that one pairing, leaving other referrers intact.
            return $"delete from {tableName} where EntityId = @EntityId and ReferencedByEntityId = @ReferencedByEntityId";
        }

        public string CreateIndexTableSqlScript()
        {
            return ChangeLogDbScripts.CreateEntityReferenceIndexTable;
        }
    }
}
