/*
 * Supplies the change-log index connection string and the SQL used to name, probe, list and drop
 * change-log index tables. Table names come from the shared name generator, so listing and
 * dropping match the tables that generator produces.
 */
using System;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Sql.Timelines.Indexes;
using Oblatix.CyveTor.Shared;

namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs.Indexes
{
  public class PostgreSqlChangeLogIndexDatabaseProvider : ISqlChangeLogIndexDatabaseProvider
  {
    public string ConnectionString { get; private set; }

    public PostgreSqlChangeLogIndexDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
      ConnectionString = appSettingsSnapshot.GetConnectionString("ChangeLogIndex", DatabaseTypes.Other);
      // A missing "ChangeLogIndex" connection string fails here, when the provider is constructed,
      // rather than on first query.
      if (ConnectionString == null)
      {
        throw new InvalidOperationException("Sql Server connection string missing at changeLogIndex.database.connectionString");
      }
    }

    public string GetChangeLogIndexTableName(string changeLogKey, string indexName)
    {
      return SqlChangeLogIndexTableNameGenerator.GetChangeLogIndexTableName(changeLogKey, indexName);
    }

    /// <summary>
    /// Returns at most one row, which is enough to tell an empty table from a non-empty one.
    /// </summary>
    public string ChangeLogIndexRowsExistSql(string changeLogKey, string indexName) =>
      string.Format("select 1 from {0} limit 1", GetChangeLogIndexTableName(changeLogKey, indexName));

    public string GetChangeLogIndexTablesSql()
    {
      // In LIKE an underscore matches any single character, so the prefix's underscores are
      // escaped. Both the prefix and `table_name` are lowercased so case differences do not
      // matter, and views are excluded.
      return string.Format("select table_name from information_schema.tables where lower(table_name) " +
        @"like '{0}%' " +
        @"and table_type <> 'VIEW'",
        SqlChangeLogIndexTableNameGenerator.TableNamePrefix.Replace("_", "\\_").ToLowerInvariant());
    }

    public string DeleteTableSql(string tableName)
    {
      // "if exists" lets a table that is already gone be dropped again without an error.
      return string.Format("drop table if exists {0}", tableName);
    }
  }
}
