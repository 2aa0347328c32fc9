/*
 * Builds PostgreSQL statements for a table holding a reference count per EntityId, for reading,
 * inserting, updating and batch-deleting rows.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs.Indexes
{
  internal class PostgreSqlChangeLogEntityReferenceCountIndexDatabaseProvider : ISqlChangeLogEntityReferenceCountIndexDatabaseProvider
  {
    public string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
    {
      // Unlike the other index providers, this one prefixes each name with "@", so callers pass
      // bare names. For example, "p0" and "p1" give "in (@p0,@p1)".
      return string.Format("select EntityId, ReferenceCount from {0} where EntityId in ({1})", 
        tableName, 
        string.Join(",", entityIdParameters.Select(p => "@" + p)));
    }

    public string CreateEntitySql(string tableName)
    {
      return string.Format("insert into {0}(EntityId, ReferenceCount) values(@EntityId, @ReferenceCount)", tableName);
    }

    public string UpdateEntitySql(string tableName)
    {
      return string.Format("update {0} set ReferenceCount = @ReferenceCount where EntityId = @EntityId", tableName);
    }

    public string DeleteEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
    {
      // Uses the same "@" prefixing as the read above, so one list of bare names serves both.
      return string.Format("delete from {0} where EntityId in ({1})",
        tableName,
        string.Join(",", entityIdParameters.Select(p => "@" + p)));
    }

    public string CreateIndexTableSqlScript()
    {
      return ChangeLogDbScripts.CreateEntityReferenceCountIndexTable;
    }
  }
}
