using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using CyveTor.Server.Migrator.Infrastructure.ConsoleLogging;
using CyveTor.Server.Migrator.Infrastructure.Database;
using CyveTor.Server.Migrator.Infrastructure.Settings;
using CyveTor.Server.Migrator.Migration.Source.Dto;
using CyveTor.Server.Migrator.Migration.Source.SQLite;
using Newtonsoft.Json;

namespace CyveTor.Server.Migrator.Migration.Source
{
    /// <summary>
    /// Read access to the source database. Every query opens and disposes its own connection
    /// through the provider.
    /// </summary>
    public class SourceDatabase
    {
        private static readonly Version SupportedVersion = new Version(1, 0, 0, 0);

        /// <summary>
        /// Shared by GetTimelines and GetChanges so that CreateChange finds the same column names
        /// in both result sets.
        /// </summary>
        private const string ChangeColumns = "ChangeId, ChangeType, EntityType, EntityId, EntitySourceId, State";

        private readonly ISourceDatabaseProvider _provider;

        public SourceDatabase(DynamicSettings settings)
        {
            var type = settings.Get<string>("type");
            // Only "SQLite" is recognised; any other value throws ArgumentException.
            switch (type)
            {
                case "SQLite":
                    _provider = new SQLiteSourceDatabaseProvider(settings);
                    break;
                default:
                    throw new ArgumentException($"Unsupported source database type '{type}'");
            }
        }

        public bool CheckSourceDatabaseVersion()
        {
            ConsoleWriter.Info("Checking source database version... ", ConsoleLineEnding.Continue);
            // Only the first row counts. An empty table gives null, which fails the check.
            var version = Read("select Version from DatabaseVersion", r => GetString(r, "Version")).FirstOrDefault();
            if (version == null || !Version.TryParse(version, out var parsedVersion) || parsedVersion != SupportedVersion)
            {
                ConsoleWriter.Info("[Unsupported]", ConsoleLineEnding.End);
                ConsoleWriter.Error($"Source database version '{version}' is not supported; supported version: {SupportedVersion}.", false);
                return false;
            }

            ConsoleWriter.Info($"[{version}]", ConsoleLineEnding.End);
            return true;
        }

        /// <summary>
        /// Each setting getter returns null when no ServerSettings row has that name.
        /// </summary>
        public string GetServerSettings()
        {
            return GetSetting("ServerSettings");
        }

        public string GetTagCombinationListSourceSettings()
        {
            return GetSetting("TagCombinationListSourceSettings");
        }

        public string GetTagCombinationList()
        {
            return GetSetting("TagCombinationList");
        }

        public DateTime[] GetWorkFreeDates()
        {
            return Read("select Date from WorkFreeDate order by Date", r => GetDateTime(r, "Date"));
        }

        public SourceUserDto[] GetUsers()
        {
            return Read("select UserId, UserKey, Username, Name from User order by UserId", r => new SourceUserDto
            {
                UserId = GetInt32(r, "UserId"),
                UserKey = GetString(r, "UserKey"),
                Username = GetString(r, "Username"),
                Name = GetString(r, "Name")
            });
        }

        public SourceUserSettingsDto[] GetUserSettings()
        {
            // A null Timesheets column, or JSON null, becomes an empty array.
            return Read("select UserId, Timesheets from UserSettings order by UserId", r => new SourceUserSettingsDto
            {
                UserId = GetInt32(r, "UserId"),
                Timesheets = GetJson<SourceTimesheetDto[]>(r, "Timesheets") ?? new SourceTimesheetDto[0]
            });
        }

        public SourceServerRoleMemberDto[] GetServerRoleMembers()
        {
            return Read("select ServerRoleId, ResourceType, ResourceId, MemberId from ServerRoleMember", r => new SourceServerRoleMemberDto
            {
                ServerRoleId = GetInt32(r, "ServerRoleId"),
                ResourceType = GetInt32(r, "ResourceType"),
                ResourceId = GetInt32(r, "ResourceId"),
                MemberId = GetInt32(r, "MemberId")
            });
        }

        public SourceTeamDto[] GetTeams()
        {
            return Read("select TeamId, Name from Team order by TeamId", r => new SourceTeamDto
            {
                TeamId = GetInt32(r, "TeamId"),
                Name = GetString(r, "Name")
            });
        }

        public SourceTeamMemberDto[] GetTeamMembers()
        {
            return Read("select TeamId, MemberId, DeviceName from TeamMember", r => new SourceTeamMemberDto
            {
                TeamId = GetInt32(r, "TeamId"),
                MemberId = GetInt32(r, "MemberId"),
                DeviceName = GetString(r, "DeviceName")
            });
        }

        public SourceServerFolderDto[] GetServerFolders()
        {
            return Read("select ServerFolderId, Name from ServerFolder order by ServerFolderId", r => new SourceServerFolderDto
            {
                ServerFolderId = GetInt32(r, "ServerFolderId"),
                Name = GetString(r, "Name")
            });
        }

        public SourceServerFolderGroupDto[] GetServerFolderGroups()
        {
            return Read("select ServerFolderId, TimelineType, DisplayKey, GroupType from ServerFolderGroup", r => new SourceServerFolderGroupDto
            {
                ServerFolderId = GetInt32(r, "ServerFolderId"),
                TimelineType = GetString(r, "TimelineType"),
                DisplayKey = GetString(r, "DisplayKey"),
                GroupType = GetInt32(r, "GroupType")
            });
        }

        public SourceTimelineDto[] GetTimelines()
        {
            // Maps each TimelineId to its highest-numbered Timeline-entity change, which is its
            // current timeline entry. This gives one entry per timeline as long as ChangeId is
            // unique; otherwise ToDictionary throws on the duplicate key.
            var timelineEntryChanges = Read(
                    $"select TimelineId, {ChangeColumns} from Change where ChangeId in "
                    + $"(select max(ChangeId) from Change where EntityType = {SourceEntityTypes.Timeline} group by TimelineId)",
                    r => Tuple.Create(GetInt32(r, "TimelineId"), CreateChange(r)))
                .ToDictionary(t => t.Item1, t => t.Item2);

            // Timelines without such a change get a null CurrentTimelineEntryChange, which
            // GetTimelineDeletedReason reports as "no timeline entry".
            return Read(
                "select TimelineId, TimelineKey, OwnerId, UpdatedUtcTime, CurrentChangeId, ClientEnvironment, Details, UpdateStateKey, UpdateStateData "
                + "from Timeline order by TimelineId",
                r => new SourceTimelineDto
                {
                    TimelineId = GetInt32(r, "TimelineId"),
                    TimelineKey = GetString(r, "TimelineKey"),
                    OwnerId = GetInt32(r, "OwnerId"),
                    UpdatedUtcTime = GetDateTime(r, "UpdatedUtcTime"),
                    CurrentChangeId = Convert.ToInt64(r["CurrentChangeId"]),
                    ClientEnvironment = GetJson<ExpandoObject>(r, "ClientEnvironment") ?? new ExpandoObject(),
                    Details = GetJson<SourceTimelineDetailsDto>(r, "Details"),
                    UpdateStateKey = GetString(r, "UpdateStateKey"),
                    UpdateStateData = GetString(r, "UpdateStateData"),
                    CurrentTimelineEntryChange = timelineEntryChanges.TryGetValue(GetInt32(r, "TimelineId"), out var change) ? change : null
                });
        }

        /// <summary>
        /// Counts the timeline's changes of every entity type.
        /// </summary>
        public int GetChangeCount(int timelineId)
        {
            using (var connection = _provider.OpenConnection())
            {
                return connection.ExecuteScalar<int>("select count(*) from Change where TimelineId = @TimelineId",
                    new KeyValuePair<string, object>("TimelineId", timelineId));
            }
        }

        /// <summary>
        /// Lazy: the connection stays open until enumeration finishes or the enumerator is
        /// disposed. Changes arrive in ChangeId order.
        /// </summary>
        public IEnumerable<SourceChangeDto> GetChanges(int timelineId)
        {
            using (var connection = _provider.OpenConnection())
            {
                foreach (var record in connection.Enumerate($"select {ChangeColumns} from Change where TimelineId = @TimelineId order by ChangeId",
                    new KeyValuePair<string, object>("TimelineId", timelineId)))
                {
                    yield return CreateChange(record);
                }
            }
        }

        /// <summary>
        /// Expects the ChangeColumns set. A null State column or an unlisted EntityType leaves
        /// every state property null.
        /// </summary>
        private static SourceChangeDto CreateChange(IDataRecord record)
        {
            var change = new SourceChangeDto
            {
                ChangeId = Convert.ToInt64(record["ChangeId"]),
                ChangeType = GetInt32(record, "ChangeType"),
                EntityType = GetInt32(record, "EntityType"),
                EntityId = GetInt32(record, "EntityId"),
                EntitySourceId = GetString(record, "EntitySourceId")
            };

            switch (change.EntityType)
            {
                case SourceEntityTypes.Timeline:
                    change.TimelineState = GetJson<SourceTimelineStateDto>(record, "State");
                    break;
                case SourceEntityTypes.Activity:
                    change.ActivityState = GetJson<SourceActivityStateDto>(record, "State");
                    break;
                case SourceEntityTypes.Group:
                    change.GroupState = GetJson<SourceGroupStateDto>(record, "State");
                    break;
                case SourceEntityTypes.GroupList:
                    change.GroupListState = GetJson<SourceGroupListStateDto>(record, "State");
                    break;
                case SourceEntityTypes.Folder:
                    change.FolderState = GetJson<SourceFolderStateDto>(record, "State");
                    break;
            }

            return change;
        }

        private string GetSetting(string name)
        {
            return Read("select Value from ServerSettings where Name = @Name", r => GetString(r, "Value"),
                new KeyValuePair<string, object>("Name", name)).FirstOrDefault();
        }

        /// <summary>
        /// ToArray reads every row before the connection is disposed; returning the lazy Select
        /// would read from a closed connection.
        /// </summary>
        private T[] Read<T>(string sql, Func<IDataRecord, T> create, params KeyValuePair<string, object>[] parameters)
        {
            using (var connection = _provider.OpenConnection())
            {
                return connection.Enumerate(sql, parameters).Select(create).ToArray();
            }
        }

        /// <summary>
        /// Null for DBNull or any non-text value, because "as" never throws.
        /// </summary>
        private static string GetString(IDataRecord record, string name)
        {
            return record[name] as string;
        }

        /// <summary>
        /// SQLite integers arrive as Int64. Convert throws OverflowException outside the int range
        /// and InvalidCastException on DBNull.
        /// </summary>
        private static int GetInt32(IDataRecord record, string name)
        {
            return Convert.ToInt32(record[name]);
        }

        /// <summary>
        /// Text without an offset keeps its clock time and gets Kind Utc; text with +02:00 is
        /// shifted back two hours. A null column makes Parse throw.
        /// </summary>
        private static DateTime GetDateTime(IDataRecord record, string name)
        {
            return DateTime.Parse(GetString(record, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// A null column gives null, while malformed JSON throws from Json.NET.
        /// </summary>
        private static T GetJson<T>(IDataRecord record, string name) where T : class
        {
            var json = GetString(record, name);
            return json == null ? null : JsonConvert.DeserializeObject<T>(json);
        }
    }
}
