/*
 * Builds PostgreSQL statements for an index table keyed by EntityId that holds each entity's
 * current change sequence and change type. The table name is formatted into the text, and every
 * value is passed as a named parameter.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs.Indexes
{
  public class PostgreSqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider : ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider
  {
    public string GetEntriesSql(string tableName, IEnumerable<string> entityIdParameters)
    {
      return string.Format("select EntityId, CurrentChangeSequence, CurrentChangeType from {0} where EntityId in ({1}) ",
          tableName, string.Join(",", entityIdParameters));
    }

    public string CreateOrUpdateEntitySql(string tableName)
    {
      // Upsert in one statement. The CTE supplies one parameter row, `upsert` updates a matching
      // row and returns it, and the final insert adds the row only when `upsert` returned nothing
      // for that EntityId.
      return string.Format(
          "with updatedOrCreatedEntity (EntityId, CurrentChangeSequence, CurrentChangeType)" +
          "as (values (@EntityId, @CurrentChangeSequence, @CurrentChangeType)), upsert as (" +
          "update {0} m set EntityId = entity.EntityId," +
          "CurrentChangeSequence = entity.CurrentChangeSequence," +
          "CurrentChangeType = entity.CurrentChangeType " +
          "from updatedOrCreatedEntity entity " +
          "where m.EntityId = entity.EntityId " +
          "returning m.*)" +
          "insert into {0} (EntityId, CurrentChangeSequence, CurrentChangeType) " +
          "select EntityId, CurrentChangeSequence, CurrentChangeType " +
          "from updatedOrCreatedEntity " +
          "where not exists (select 1 from upsert up where up.EntityId = updatedOrCreatedEntity.EntityId)", tableName);
    }

    public string CreateIndexTableSqlScript()
    {
      return ChangeLogDbScripts.CreateEntityChangeByEntityIdIndexTable;
    }
  }
}
