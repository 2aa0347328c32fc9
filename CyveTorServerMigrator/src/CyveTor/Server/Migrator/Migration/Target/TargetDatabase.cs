using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyveTor.Server.Migrator.Infrastructure.ConsoleLogging;
using CyveTor.Server.Migrator.Infrastructure.Database;
using CyveTor.Server.Migrator.Infrastructure.Settings;
using CyveTor.Server.Migrator.Migration.Source.Dto;
using CyveTor.Server.Migrator.Migration.Target.Dto;
using CyveTor.Server.Migrator.Migration.Target.PostgreSql;
using CyveTor.Server.Migrator.Migration.Target.SQLite;
using CyveTor.Server.Migrator.Migration.Target.Tables;

namespace CyveTor.Server.Migrator.Migration.Target
{
    /// <summary>
    /// Writes migrated data into the target database through the provider chosen by the "type"
    /// setting. It also keeps a ContentId counter per change log in memory, so all batches of one
    /// change log must go through the same instance.
    /// </summary>
    public class TargetDatabase
    {
        // Changes per change log content row.
        public const int ChangeLogContentSize = 100;

        // The databases (and versions) that the server registers; a migrated database is current for the server.
        private static readonly string[] RegistryKeys =
        {
            "DatabaseVersion/Document/1.0.4.0",
            "DatabaseVersion/Timeline/1.0.0.0",
            "DatabaseVersion/Sequence/1.0.0.0"
        };

        private readonly ITargetDatabaseProvider _provider;
        /// <summary>
        /// Last ContentId handed out per change log key. A key that is absent has no content rows
        /// yet, so its next id is 1.
        /// </summary>
        private readonly Dictionary<string, int> _lastContentIdByChangeLogKey = new Dictionary<string, int>();

        public TargetDatabase(DynamicSettings settings)
        {
            // The match is case-sensitive. Any other value, including null, throws before a
            // provider exists.
            var type = settings.Get<string>("type");
            switch (type)
            {
                case "PostgreSql":
                    _provider = new PostgreSqlTargetDatabaseProvider(settings);
                    break;
                case "SQLite":
                    _provider = new SQLiteTargetDatabaseProvider(settings);
                    break;
                default:
                    throw new ArgumentException($"Unsupported target database type '{type}'");
            }
        }

        public IDbConnection OpenConnection()
        {
            return _provider.OpenConnection();
        }

        public IDbTransaction BeginTransaction(IDbConnection connection)
        {
            return _provider.BeginTransaction(connection);
        }

        public bool CheckTargetDatabaseEmpty()
        {
            ConsoleWriter.Info("Checking that the target database is empty... ", ConsoleLineEnding.Continue);
            using (var connection = _provider.OpenConnection())
            {
                // Only these three tables are checked. Change log, content and entity source map
                // tables are made per key later, and CreateTable reports those if they already
                // exist.
                var existingTables = new[] { RegistryTable.Table.Name, SequenceTable.Table.Name, DocumentTable.Table.Name }
                    .Where(tableName => _provider.TableExists(connection, tableName))
                    .ToArray();

                if (existingTables.Any())
                {
                    ConsoleWriter.Info("[Not empty]", ConsoleLineEnding.End);
                    ConsoleWriter.Error($"The target database is not empty: it has the table(s) {string.Join(", ", existingTables)}. "
                        + "Migrate into an empty database.", false);
                    return false;
                }
            }

            ConsoleWriter.Info("[Empty]", ConsoleLineEnding.End);
            return true;
        }

        public void CreateDatabase(IDbTransaction transaction)
        {
            // The registry rows are inserted last because they need the registry table created
            // first. Everything runs in the caller's transaction.
            transaction.ExecuteScript(_provider.GetCreateDatabaseRegistryScript());
            transaction.ExecuteScript(_provider.GetCreateSequenceDatabaseScript());
            transaction.ExecuteScript(_provider.GetCreateDocumentDatabaseScript());
            // One registry row per entry of RegistryKeys.
            _provider.InsertRows(transaction, RegistryTable.Table, RegistryKeys.Select(RegistryTable.CreateDbRow).ToArray());
        }

        public void AddServerSettings(IDbTransaction transaction, string serverSettings)
        {
            AddDocuments(transaction, DocumentTable.CreateServerSettingsRow(serverSettings));
        }

        public void AddTagCombinationListSourceSettings(IDbTransaction transaction, string tagCombinationListSourceSettings)
        {
            AddDocuments(transaction, DocumentTable.CreateTagCombinationListSourceSettings(tagCombinationListSourceSettings));
        }

        public void AddTagCombinationList(IDbTransaction transaction, string tagCombinationList)
        {
            AddDocuments(transaction, DocumentTable.CreateTagCombinationList(tagCombinationList));
        }

        public void AddWorkFreeDates(IDbTransaction transaction, DateTime[] workFreeDates)
        {
            AddDocuments(transaction, DocumentTable.CreateWorkFreeDatesRow(workFreeDates));
        }

        public void AddUsers(IDbTransaction transaction, SourceUserDto[] users)
        {
            AddDocuments(transaction, users.Select(u => u.CreateDbRow()).ToArray());
        }

        public void AddSequence(IDbTransaction transaction, string name, int value)
        {
            _provider.InsertRows(transaction, SequenceTable.Table, SequenceTable.CreateDbRow(name, value));
        }

        // Numbers the timesheets 1, 2, ... (owner: their user) and returns the last number.
        public int AddTimesheets(IDbTransaction transaction, SourceUserSettingsDto[] userSettings)
        {
            // Numbering runs across all users, not per user. For example, user A with 2 timesheets
            // gets ids 1 and 2 and user B with 1 gets id 3, and 3 is returned. With no timesheets
            // it returns 0 and inserts an empty row set.
            var timesheetId = 0;
            var rows = new List<DbRow>();
            foreach (var settings in userSettings)
            {
                foreach (var timesheet in settings.Timesheets)
                {
                    rows.Add(timesheet.CreateDbRow(++timesheetId, settings.UserId));
                }
            }

            AddDocuments(transaction, rows.ToArray());
            return timesheetId;
        }

        public void AddServerRoleMembers(IDbTransaction transaction, SourceServerRoleMemberDto[] members)
        {
            AddDocuments(transaction, members.Select(m => m.CreateDbRow()).ToArray());
        }

        public void AddTeams(IDbTransaction transaction, SourceTeamDto[] teams, SourceTeamMemberDto[] teamMembers)
        {
            // Each team gets only the members whose TeamId matches it. A member whose TeamId
            // matches no team is not written. The members are scanned once per team.
            AddDocuments(transaction, teams.Select(t => t.CreateDbRow(teamMembers.Where(tm => tm.TeamId == t.TeamId).ToArray())).ToArray());
        }

        public void AddCategories(IDbTransaction transaction, SourceServerFolderDto[] folders)
        {
            AddDocuments(transaction, folders.Select(f => f.CreateDbRow()).ToArray());
        }

        public void AddCategoryGroups(IDbTransaction transaction, SourceServerFolderGroupDto[] groups)
        {
            AddDocuments(transaction, groups.Select(g => g.CreateDbRow()).ToArray());
        }

        public void AddTimeline(IDbTransaction transaction, SourceTimelineDto timeline, string timelineId, string changeLogKey)
        {
            AddDocuments(transaction, timeline.CreateTimelineDbRow(timelineId, changeLogKey));
        }

        public void AddLegacyTimeline(IDbTransaction transaction, SourceTimelineDto timeline, string timelineId)
        {
            AddDocuments(transaction, timeline.CreateLegacyTimelineDbRow(timelineId));
        }

        public void AddDeviceUpdateState(IDbTransaction transaction, SourceTimelineDto timeline)
        {
            AddDocuments(transaction, timeline.CreateDeviceUpdateStateDbRow());
        }

        public void AddTimelineEnvironment(IDbTransaction transaction, SourceTimelineDto timeline)
        {
            AddDocuments(transaction, timeline.CreateTimelineEnvironmentDbRow());
        }

        public void AddTimelineLastUpdate(IDbTransaction transaction, SourceTimelineDto timeline)
        {
            AddDocuments(transaction, timeline.CreateTimelineLastUpdateDbRow());
        }

        public void AddTimelineHistoryEntry(IDbTransaction transaction, SourceTimelineDto timeline, string timelineId, int timelineHistoryId)
        {
            AddDocuments(transaction, timeline.CreateTimelineHistoryEntryDbRow(timelineId, timelineHistoryId));
        }

        public string CreateChangeLogChangeTable(IDbTransaction transaction, string changeLogKey)
        {
            return CreateTable(transaction, _provider.GetChangeLogChangeTableName(changeLogKey), _provider.GetCreateChangeLogChangeTableScript(changeLogKey));
        }

        public string CreateChangeLogContentTable(IDbTransaction transaction, string changeLogKey)
        {
            return CreateTable(transaction, _provider.GetChangeLogContentTableName(changeLogKey), _provider.GetCreateChangeLogContentTableScript(changeLogKey));
        }

        public string CreateEntitySourceMapTable(IDbTransaction transaction, string changeLogKey)
        {
            return CreateTable(transaction, _provider.GetEntitySourceMapTableName(changeLogKey), _provider.GetCreateEntitySourceMapTableScript(changeLogKey));
        }

        // Writes the changes as one content row (ContentId 1, 2, ...) and its change row (LastSequence = the last change's sequence).
        public void AddChanges(IDbTransaction transaction, string changeLogKey, Tuple<Change, SourceChangeDto>[] changes, ref int entityCount)
        {
            // For a new key TryGetValue leaves contentId at 0, so the first batch gets 1 and the
            // next gets 2.
            _lastContentIdByChangeLogKey.TryGetValue(changeLogKey, out var contentId);
            // The id is recorded before the inserts, so it counts as used even if an insert below
            // throws.
            _lastContentIdByChangeLogKey[changeLogKey] = ++contentId;

            // changes must not be empty, because Last() and Max() below throw
            // InvalidOperationException on an empty array.
            var content = ValueSerializer.SerializeChanges(changes.Select(c => TargetChangeDto.CreateFrom(c.Item1)).ToArray());
            _provider.InsertRows(transaction, ChangeLogContentTable.Table(_provider.GetChangeLogContentTableName(changeLogKey)),
                DbRow.Create(contentId, content));
            // The change row takes the sequence of the array's last element, not the highest
            // sequence, so callers must pass changes in sequence order.
            _provider.InsertRows(transaction, ChangeLogChangeTable.Table(_provider.GetChangeLogChangeTableName(changeLogKey)),
                DbRow.Create(changes.Last().Item1.ChangeId.Sequence, contentId));

            // entityCount only grows across batches. If it was 40 and this batch's highest
            // EntityId is 35, it stays 40.
            entityCount = Math.Max(entityCount, changes.Max(c => c.Item1.EntityId));
        }

        // entries: (entity type, entity source id) -> the entity's last change.
        public void AddEntitySourceMapEntries(IDbTransaction transaction, string changeLogKey, KeyValuePair<Tuple<string, string>, Change>[] entries)
        {
            // An unknown entity type throws in GetEntityTypeId, so none of these entries are
            // inserted.
            _provider.InsertRows(transaction, EntitySourceMapTable.Table(_provider.GetEntitySourceMapTableName(changeLogKey)),
                entries.Select(e => DbRow.Create(GetEntityTypeId(e.Key.Item1), e.Key.Item2, e.Value.EntityId, e.Value.ChangeId.Sequence)).ToArray());
        }

        public void AddChangeLog(IDbTransaction transaction, SourceTimelineDto timeline, string changeLogKey,
            RandomSequence firstChangeId, RandomSequence lastChangeId, int lastEntityId)
        {
            // The batch size is stored with the change log so readers can split changes the same
            // way.
            AddDocuments(transaction, timeline.CreateChangeLogDbRow(changeLogKey, firstChangeId, lastChangeId, lastEntityId, ChangeLogContentSize));
        }

        private void AddDocuments(IDbTransaction transaction, params DbRow[] rows)
        {
            _provider.InsertRows(transaction, DocumentTable.Table, rows);
        }

        private string CreateTable(IDbTransaction transaction, string tableName, string script)
        {
            // The existence check uses the transaction's own connection. An existing table is
            // reported as a message rather than an exception, and null means the table was
            // created.
            if (_provider.TableExists(transaction.Connection, tableName))
            {
                return $"Table '{tableName}' already exists.";
            }

            transaction.ExecuteScript(script);
            return null;
        }

        // The entity source map keeps the legacy entity type numbers.
        private static int GetEntityTypeId(string entityType)
        {
            // Names are matched case-sensitively; anything else throws.
            switch (entityType)
            {
                case "activity":
                    return SourceEntityTypes.Activity;
                case "group":
                    return SourceEntityTypes.Group;
                case "groupList":
                    return SourceEntityTypes.GroupList;
                case "folder":
                    return SourceEntityTypes.Folder;
                default:
                    throw new InvalidOperationException($"Invalid entity type: {entityType}");
            }
        }
    }
}
