/*
 * Builds PostgreSQL statements for an index that maps an entity type plus a key hash to an entity
 * id and the change sequence that recorded it.
 */
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs.Indexes
{
  public class PostgreSqlChangeLogEntityKeyIndexDatabaseProvider : ISqlChangeLogEntityKeyIndexDatabaseProvider
  {
    public string GetSql(string tableName)
    {
      return string.Format("select CurrentChangeSequence, EntityId from {0} where EntityType = @EntityType and EntityKeyHash = @EntityKeyHash", tableName);
    }

    public string CreateEntitySql(string tableName)
    {
      return string.Format("insert into {0}(EntityType, EntityKeyHash, CurrentChangeSequence, EntityId) values(@EntityType, @EntityKeyHash, @CurrentChangeSequence, @EntityId)", tableName);
    }

    public string DeleteEntitySql(string tableName)
    {
      return string.Format("delete from {0} where EntityType = @EntityType and EntityKeyHash = @EntityKeyHash", tableName);
    }

    public string DeleteEntitiesSql(string tableName)
    {
      // Bulk prune: removes every row whose change sequence is at or below `@ToChangeSequence`,
      // whatever its entity type or key.
      return string.Format("delete from {0} where CurrentChangeSequence <= @ToChangeSequence", tableName);
    }

    public string CreateIndexTableSqlScript()
    {
      return ChangeLogDbScripts.CreateEntityKeyIndexTable;
    }
  }
}
