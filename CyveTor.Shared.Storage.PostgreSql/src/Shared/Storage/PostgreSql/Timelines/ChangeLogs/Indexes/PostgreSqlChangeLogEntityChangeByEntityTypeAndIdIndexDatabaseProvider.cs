/*
 * Builds PostgreSQL statements for an index table keyed by EntityId that also records EntityType
 * and a BaseState. It reads entities of one type a page at a time, looks up which ids exist,
 * inserts rows and updates their current change.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs.Indexes
{
  public class PostgreSqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider : ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider
  {
    public string GetEntitiesSql(string tableName)
    {
      // Paged read over one entity type. Rows start at `@FromEntityId` inclusive, are ordered by
      // EntityId, and stop after `@MaxCount` rows.
      return string.Format("select EntityId, CurrentChangeSequence, CurrentChangeType, BaseState from {0} where EntityType = @EntityType and EntityId >= @FromEntityId order by EntityId limit @MaxCount", tableName);
    }

    public string GetEntityIdsSql(string tableName, IEnumerable<string> entityIdParameters)
    {
      // As with the other id lists, parameter names are joined unchanged, so they must already
      // include their "@" marker.
      return string.Format("select EntityId from {0} where EntityId in ({1})",
          tableName,
          string.Join(",", entityIdParameters));
    }

    public string CreateEntitySql(string tableName)
    {
      return string.Format("insert into {0}(EntityId, EntityType, CurrentChangeSequence, CurrentChangeType, BaseState) " +
                           "values(@EntityId, @EntityType, @CurrentChangeSequence, @CurrentChangeType, @BaseState)", tableName);
    }

    public string UpdateEntitySql(string tableName)
    {
      // Changes only the current sequence and type; EntityType and BaseState keep the values set
      // at insert.
      return string.Format("update {0} set CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeType = @CurrentChangeType where EntityId = @EntityId ", tableName);
    }

    public string CreateIndexTableSqlScript()
    {
      return ChangeLogDbScripts.CreateEntityChangeByEntityTypeAndIdIndexTable;
    }
  }
}
