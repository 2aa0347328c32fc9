/*
 * Builds rows for the single Document table, where each row carries a document type, an id, an
 * optional key, index value and owner, an update time, a timestamp and a JSON body. Each public
 * method maps one source DTO or setting into that shape and passes it to CreateDbRow. CreateDbRow
 * serializes the body with camelCase names and no null properties, then hands it to
 * CreateDbRowWithStringContent, which fills in defaults. Settings that arrive as ready-made
 * strings skip serialization and go straight to the second step.
 */
using System;
using System.Dynamic;
using System.Linq;
using CyveTor.Server.Migrator.Infrastructure.Database;
using CyveTor.Server.Migrator.Migration.Source.Dto;
using CyveTor.Server.Migrator.Migration.Target.Dto;
using CyveTor.Server.Migrator.Migration.Target.Schemas;
using Newtonsoft.Json;

namespace CyveTor.Server.Migrator.Migration.Target.Tables
{
    public static class DocumentTable
    {
        /// <summary>
        /// Null properties are left out and names are camelCased, so an unset DTO field leaves no
        /// key at all in Content.
        /// </summary>
        private static readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new DocumentContractResolver()
        };

        /// <summary>
        /// Columns are listed in the same order as the values passed to DbRow.Create below.
        /// </summary>
        public static readonly DbTable Table =
            DbTable.Create("Document",
                DbColumn.Create<string>("DocumentType"),
                DbColumn.Create<string>("Id"),
                DbColumn.Create<string>("Key"),
                DbColumn.Create<string>("IndexValue"),
                DbColumn.Create<string>("Owner"),
                DbColumn.Create<DateTime>("UpdatedUtcTime"),
                DbColumn.Create<string>("Timestamp"),
                DbColumn.Create<string>("Content"));

        /// <summary>
        /// Singleton settings rows use id "0" and store the given string as Content unchanged. Key
        /// gets a fresh GUID because none is passed.
        /// </summary>
        public static DbRow CreateServerSettingsRow(string serverSettings)
        {
            return CreateDbRowWithStringContent("ServerSettings", "0", null, null, null, serverSettings, RandomSequence.CreateNew());
        }

        public static DbRow CreateTagCombinationListSourceSettings(string tagCombinationListSourceSettings)
        {
            return CreateDbRowWithStringContent("TagCombinationListSourceSettings", "0", null, null, null, tagCombinationListSourceSettings, RandomSequence.CreateNew());
        }

        public static DbRow CreateTagCombinationList(string tagCombinationList)
        {
            return CreateDbRowWithStringContent("TagCombinationList", "0", null, null, null, tagCombinationList, RandomSequence.CreateNew());
        }

        /// <summary>
        /// The dates are wrapped in WorkFreeDatesDto and serialized, unlike the string settings
        /// above.
        /// </summary>
        public static DbRow CreateWorkFreeDatesRow(DateTime[] workFreeDates)
        {
            return CreateDbRow("WorkFreeDates", "0", null, null, null, new WorkFreeDatesDto { WorkFreeDates = workFreeDates }, RandomSequence.CreateNew());
        }

        public static DbRow CreateDbRow(this SourceUserDto user)
        {
            // The user's Key is "Windows/" plus the source user key, while the id is the numeric
            // user id as text.
            return CreateDbRow("User", user.UserId.ToString(), $"Windows/{user.UserKey}", null, null,
                new TargetUserDto
                {
                    Username = user.Username,
                    Name = user.Name
                }, RandomSequence.CreateNew());
        }

        public static DbRow CreateDbRow(this SourceTimesheetDto timesheet, int timesheetId, int ownerId)
        {
            // The caller supplies the timesheet id and owner, and the source DTO itself is
            // serialized as Content.
            return CreateDbRow("Timesheet", timesheetId.ToString(), null, null, ownerId.ToString(), timesheet, RandomSequence.CreateNew());
        }

        public static DbRow CreateDbRow(this SourceServerRoleMemberDto serverRoleMember)
        {
            // Id joins all four fields and IndexValue the first three. So role 2, resource type X,
            // resource 5 and member 9 give Id "2,X,5,9" and IndexValue "2,X,5", an index value
            // shared by every member of that role on that resource. Content is null and so becomes
            // "{}", and the null timestamp is replaced with a new one.
            return CreateDbRow("ServerRoleMember",
              $"{serverRoleMember.ServerRoleId},{serverRoleMember.ResourceType},{serverRoleMember.ResourceId},{serverRoleMember.MemberId}", null,
              $"{serverRoleMember.ServerRoleId},{serverRoleMember.ResourceType},{serverRoleMember.ResourceId}", null, null, null);
        }

        public static DbRow CreateDbRow(this SourceTeamDto team, SourceTeamMemberDto[] teamMembers)
        {
            return CreateDbRow("Team", team.TeamId.ToString(), null, null, null,
                new TargetTeamDto
                {
                    Name = team.Name,
                    Members = teamMembers
                        .Select(tm => new TargetTeamMemberDto
                        {
                            MemberId = tm.MemberId,
                            DeviceName = tm.DeviceName == "" ?
                                null : tm.DeviceName

                        }).ToArray()
                }, RandomSequence.CreateNew());
        }

        public static DbRow CreateDbRow(this SourceServerFolderDto serverFolder)
        {
            return CreateDbRow("Category", serverFolder.ServerFolderId.ToString(), serverFolder.Name, null, null, null, RandomSequence.CreateNew());
        }

        public static DbRow CreateDbRow(this SourceServerFolderGroupDto serverFolderGroup)
        {
            // Id is the timeline type, a slash and a base32 hash of the uppercased display key, so
            // keys that differ only in letter case get the same id. IndexValue holds the server
            // folder id, and the original key is kept in Content.
            return CreateDbRow("CategoryGroup",
                $"{serverFolderGroup.TimelineType}/{HashHelper.GetHashAsBase32String(serverFolderGroup.DisplayKey.ToUpperInvariant())}",
                null,
                serverFolderGroup.ServerFolderId.ToString(),
                null,
                new TargetCategoryGroupDto
                {
                    Key = serverFolderGroup.DisplayKey,
                    GroupType = serverFolderGroup.GroupType
                }, RandomSequence.CreateNew());
        }

        public static DbRow CreateTimelineDbRow(this SourceTimelineDto timeline, string publishKey, string publicChangeLogKey)
        {
            var clientEnvironment = SystemEnvironment.CreateFromLegacy(timeline.ClientEnvironment);

            // Each migrated timeline starts with the given public change log, no undo logs and the
            // "Activities" update protocol. Name and schema come from the current timeline entry's
            // state, and EnvironmentId comes from the legacy client environment.
            return CreateDbRow("Timeline", timeline.TimelineKey, null, null, timeline.OwnerId.ToString(),
                new TargetTimelineDto
                {
                    PublishKey = publishKey,
                    EnvironmentId = clientEnvironment.EnvironmentId,
                    Name = timeline.CurrentTimelineEntryChange.TimelineState.DisplayName,
                    Schema = TargetTimelineSchemaDto.CreateFrom(
                        TimelineTypeSchemaMap.GetSchema(timeline.CurrentTimelineEntryChange.TimelineState.TypeName, timeline.CurrentTimelineEntryChange.TimelineState.GenericTypeName)),
                    PublicChangeLog = new TargetTimelineChangeLogDto
                    {
                        ChangeLogKey = publicChangeLogKey
                    },
                    UndoChangeLogs = new TargetTimelineChangeLogDto[0],
                    UndoChangeLogUnusedUtcTimes = new System.Collections.Generic.KeyValuePair<string, DateTime>[0],
                    UpdateProtocol = "Activities"
                }, RandomSequence.CreateNew());
        }

        public static DbRow CreateLegacyTimelineDbRow(this SourceTimelineDto timeline, string publishKey)
        {
            // The old numeric timeline id is stored in Key, with the timeline key as Id.
            return CreateDbRow("LegacyTimeline", timeline.TimelineKey, timeline.TimelineId.ToString(), null, timeline.OwnerId.ToString(),
                new TargetLegacyTimelineDto
                {
                    PublishKey = publishKey
                }, RandomSequence.CreateNew());
        }

        public static DbRow CreateDeviceUpdateStateDbRow(this SourceTimelineDto timeline)
        {
            return CreateDbRow("DeviceUpdateState", timeline.TimelineKey, null, null, null,
                new TargetDeviceUpdateStateDto
                {
                    UpdateKey = timeline.UpdateStateKey,
                    UpdateData = timeline.UpdateStateData
                }, null);
        }

        public static DbRow CreateTimelineEnvironmentDbRow(this SourceTimelineDto timeline)
        {
            var clientEnvironment = SystemEnvironment.CreateFromLegacy(timeline.ClientEnvironment);

            // Id is the environment id rather than a timeline key, so timelines from the same
            // environment yield rows with the same Id.
            return CreateDbRow("TimelineEnvironment", clientEnvironment.EnvironmentId, null, null, null,
                TargetTimelineEnvironmentDto.CreateFrom(new TimelineEnvironment(
                    clientEnvironment,
                    timeline.Details?.DeviceDisplayName,
                    DateTime.MinValue,
                    null
                )), RandomSequence.CreateNew());
        }

        public static DbRow CreateTimelineLastUpdateDbRow(this SourceTimelineDto timeline)
        {
            var clientEnvironment = SystemEnvironment.CreateFromLegacy(timeline.ClientEnvironment);

            // This is the only row in this class built with an explicit update time: the source
            // timeline's UpdatedUtcTime replaces the current time.
            return CreateDbRow("TimelineLastUpdate", timeline.TimelineKey, null, null, null,
                new TargetTimelineLastUpdateDto
                {
                    Environment = clientEnvironment
                }, null, timeline.UpdatedUtcTime);
        }

        public static DbRow CreateTimelineHistoryEntryDbRow(this SourceTimelineDto timeline, string timelinePublishkey, int timelineHistoryId)
        {
            var clientEnvironment = SystemEnvironment.CreateFromLegacy(timeline.ClientEnvironment);

            // Event details are built as an ExpandoObject, so they serialize as a plain object
            // with ownerId and reason members.
            dynamic details = new ExpandoObject();
            details.ownerId = timeline.OwnerId;
            details.reason = "Migrate";

            // Id is the caller's history id and IndexValue is the timeline key, which ties the
            // entry to its timeline.
            return CreateDbRow("TimelineHistory", timelineHistoryId.ToString(), null, timeline.TimelineKey,
                null,
                new TargetTimelineHistoryEntryDto
                {
                    TimelinePublishKey = timelinePublishkey,
                    EventType = "TimelineCreated",
                    EventDetails = details,
                    Environment = clientEnvironment
                }, null);
        }

        public static DbRow CreateChangeLogDbRow(this SourceTimelineDto timeline, string changeLogKey, RandomSequence firstChangeId, RandomSequence lastChangeId, int lastEntityId, int contentSize)
        {
            return CreateDbRow("ChangeLog", changeLogKey, null, null, null,
                new TargetChangeLogDto
                {
                    CommitedRange = firstChangeId == null
                        ? null
                        : new RandomSequenceRangeDto
                        {
                            From = firstChangeId.Format(),
                            To = lastChangeId.Format()
                        },
                    Sequence = lastChangeId?.Sequence ?? 0,
                    EntityId = lastEntityId,
                    ContentSize = contentSize
                }, RandomSequence.CreateNew());
        }

        private static DbRow CreateDbRow(string documentType, string id, string key, string indexValue, string owner,
            object content, RandomSequence timestamp, DateTime? updatedUtcTime = default)
        {
            // A null body is stored as the empty JSON object "{}" rather than as null Content.
            return CreateDbRowWithStringContent(documentType, id, key, indexValue, owner, content == null ? "{}" : Serialize(content), timestamp, updatedUtcTime);
        }

        private static DbRow CreateDbRowWithStringContent(string documentType, string id, string key, string indexValue, string owner,
            string content, RandomSequence timestamp, DateTime? updatedUtcTime = default)
        {
            return DbRow.Create(
                documentType,
                id,
                key ?? Guid.NewGuid().ToString(),
                indexValue,
                owner,
                DateTime.SpecifyKind(updatedUtcTime ?? DateTime.UtcNow, DateTimeKind.Local),
                (timestamp ?? RandomSequence.CreateNew()).Format(),
                content);
        }

        private static string Serialize(object document)
        {
            return JsonConvert.SerializeObject(document, _serializerSettings);
        }
    }
}
