using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Newtonsoft.Json;

namespace CyveTor.Tests.Shared
{
    // Builds the sample legacy CyveTor server database (SQLite) in the layout that the README describes.
    public static class LegacyDatabaseBuilder
    {
        public const string AliceTimelineKey = "timeline-alice";
        public const string BobTimelineKey = "timeline-bob";
        public const string DeletedTimelineKey = "timeline-deleted";

        /// <summary>
        /// In Change, as the helpers below pass them, entity type 1 is the timeline state, 2 an
        /// activity, 3 a group and 4 a group list. ChangeType is 1 create, 2 update and 3 delete.
        /// </summary>
        public const string Schema = @"
create table DatabaseVersion (Version text not null);
create table ServerSettings (Name text primary key, Value text not null);
create table WorkFreeDate (Date text not null);
create table User (UserId integer primary key, UserKey text not null, Username text not null, Name text);
create table UserSettings (UserId integer primary key, Timesheets text not null);
create table Team (TeamId integer primary key, Name text not null);
create table TeamMember (TeamId integer not null, MemberId integer not null, DeviceName text);
create table ServerRoleMember (ServerRoleId integer not null, ResourceType integer not null, ResourceId integer not null, MemberId integer not null);
create table ServerFolder (ServerFolderId integer primary key, Name text not null);
create table ServerFolderGroup (ServerFolderId integer not null, TimelineType text not null, DisplayKey text not null, GroupType integer not null);
create table Timeline (TimelineId integer primary key, TimelineKey text, OwnerId integer not null, UpdatedUtcTime text not null,
    CurrentChangeId integer not null, ClientEnvironment text not null, Details text, UpdateStateKey text, UpdateStateData text);
create table Change (ChangeId integer primary key, TimelineId integer not null, ChangeType integer not null, EntityType integer not null,
    EntityId integer not null, EntitySourceId text not null, State text);";

        /// <summary>
        /// User 1 holds server role 1 and user 2 holds role 2. The first day of the week is 1 and
        /// days start at hour 0.
        /// </summary>
        private const string Data = @"
insert into DatabaseVersion values ('1.0.0.0');
insert into ServerSettings values ('ServerSettings', '{""firstDayOfWeek"":1,""shiftDayStart"":0}');
insert into ServerSettings values ('TagCombinationList', '{""tagCombinations"":[[""ProjectX"",""Meeting""],[""ProjectY""]]}');
insert into ServerSettings values ('TagCombinationListSourceSettings', '{""source"":""Manual""}');
insert into WorkFreeDate values ('2026-04-03'), ('2026-04-06');
insert into User values (1, 'CORP\alice', 'CORP\alice', 'Alice Smith'), (2, 'CORP\bob', 'CORP\bob', 'Bob Jones');
insert into UserSettings values (1, '[{""name"":""March"",""tags"":[""ProjectX""]}]');
insert into Team values (1, 'Developers');
insert into TeamMember values (1, 1, 'ALICE-PC'), (1, 2, '');
insert into ServerRoleMember values (1, 0, 0, 1), (2, 0, 0, 2);
insert into ServerFolder values (1, 'Projects');
insert into ServerFolderGroup values (1, 'CyveTor/Tags', 'ProjectX', 1);";

        private static readonly string AliceEnvironment =
            @"{""applicationName"":""CyveTor"",""applicationVersion"":""4.2.1.0"",""databaseId"":""env-alice-pc"",""deviceName"":""ALICE-PC"","
            + @"""deviceSystemName"":""alice-pc.corp.local"",""operatingSystem"":""Windows"",""operatingSystemVersion"":""10.0.19045"",""dotNetVersion"":""NETFramework:4.8""}";

        private static readonly string BobEnvironment =
            @"{""applicationName"":""CyveTor"",""applicationVersion"":""4.2.1.0"",""databaseId"":""env-bob-pc"",""deviceName"":""BOB-PC"",""operatingSystem"":""Windows""}";

        // An old client that did not report its version.
        private static readonly string OldEnvironment =
            @"{""applicationName"":""CyveTor"",""databaseId"":""env-alice-old"",""deviceName"":""ALICE-OLD""}";

        // Creates the sample database at path (replacing a file there). withFindings adds a timeline with Alice's
        // timeline key (a duplicate) from a client without version; without it the database validates clean.
        public static void Create(string path, bool withFindings = true)
        {
            // The file is removed first so the create table statements run on an empty database
            // instead of failing on existing tables.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            // ChangeId is one counter across all timelines because it is the table's primary key,
            // and each timeline's CurrentChangeId is the counter after its own changes. The first
            // timeline's 15 changes take ids 1-15, and the second timeline's 11 changes take
            // 16-26.
            var changeId = 0;
            var sql = new List<string> { Schema, Data };

            // Activity 8 is moved onto list 5 (ProjectX, Meeting) before list 6 is deleted, so no
            // remaining activity points at a deleted list. Activity 9 is created and then deleted.
            Timeline(ref changeId, 1, AliceTimelineKey, 1, "2026-03-20T17:00:00Z", AliceEnvironment, "Alice's laptop", sql,
                Create(1, 1, TimelineState("Alice's tags")),
                Create(3, 2, Group("ProjectX")),
                Create(3, 3, Group("Meeting")),
                Create(3, 4, Group("Support")),
                Create(4, 5, GroupList(2, 3)),
                Create(4, 6, GroupList(4)),
                Create(2, 7, Activity("2026-03-02T08:00:00Z", "2026-03-02T10:00:00Z", 5, "Planning", true)),
                Create(2, 8, Activity("2026-03-03T09:00:00Z", "2026-03-03T12:30:00Z", 6, null, false)),
                Update(2, 7, Activity("2026-03-02T08:00:00Z", "2026-03-02T10:30:00Z", 5, "Sprint planning", true)),
                Create(2, 9, Activity("2026-03-04T13:00:00Z", "2026-03-04T15:00:00Z", 5, "Cancelled", null)),
                Delete(2, 9, Activity("2026-03-04T13:00:00Z", "2026-03-04T15:00:00Z", 5, "Cancelled", null)),
                Update(3, 4, Group("Customer support")),
                Update(2, 8, Activity("2026-03-03T09:00:00Z", "2026-03-03T12:30:00Z", 5, null, false)),
                Delete(4, 6, GroupList(4)),
                Update(1, 1, TimelineState("Alice's work")));

            // List 5 drops group 2 after activity 7 is deleted, so activity 8, created afterwards,
            // is tagged Meeting only. Activity 6 becomes billable through an update.
            Timeline(ref changeId, 2, BobTimelineKey, 2, "2026-03-19T16:00:00Z", BobEnvironment, null, sql,
                Create(1, 1, TimelineState("Bob's tags")),
                Create(3, 2, Group("ProjectY")),
                Create(3, 3, Group("Meeting")),
                Create(4, 4, GroupList(2)),
                Create(4, 5, GroupList(2, 3)),
                Create(2, 6, Activity("2026-03-02T10:00:00Z", "2026-03-02T12:00:00Z", 4, null, null)),
                Create(2, 7, Activity("2026-03-05T14:00:00Z", "2026-03-05T16:00:00Z", 5, "Review", null)),
                Update(2, 6, Activity("2026-03-02T10:00:00Z", "2026-03-02T12:00:00Z", 4, null, true)),
                Delete(2, 7, Activity("2026-03-05T14:00:00Z", "2026-03-05T16:00:00Z", 5, "Review", null)),
                Update(4, 5, GroupList(3)),
                Create(2, 8, Activity("2026-03-06T08:00:00Z", "2026-03-06T09:15:00Z", 5, "Weekly meeting", false)));

            // The last change deletes this timeline's state entity.
            Timeline(ref changeId, 3, DeletedTimelineKey, 1, "2026-03-10T12:00:00Z", AliceEnvironment, "Alice's laptop", sql,
                Create(1, 1, TimelineState("Old tags")),
                Create(3, 2, Group("Obsolete")),
                Delete(1, 1, TimelineState("Old tags")));

            if (withFindings)
            {
                // Timeline id 4 is a different row that reuses the first timeline's key.
                Timeline(ref changeId, 4, AliceTimelineKey, 1, "2026-02-01T09:00:00Z", OldEnvironment, null, sql,
                    Create(1, 1, TimelineState("Alice's old tags")),
                    Create(3, 2, Group("Old project")),
                    Create(4, 3, GroupList(2)),
                    Create(2, 4, Activity("2026-03-01T08:00:00Z", "2026-03-01T09:00:00Z", 3, null, null)));
            }

            using (var connection = new SQLiteConnection(CreateSQLiteConnectionString(path)))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // All statements run as one command text, separated by semicolons.
                    command.CommandText = string.Join(";\n", sql);
                    command.ExecuteNonQuery();
                }
            }
        }

        // The migrator's settings file content: the legacy database at sourcePath, a target of targetType
        // ("PostgreSql" or "SQLite") at targetConnectionString.
        public static string CreateSettingsJson(string sourcePath, string targetType, string targetConnectionString)
        {
            return JsonConvert.SerializeObject(new
            {
                source = new { type = "SQLite", connectionString = CreateSQLiteConnectionString(sourcePath) },
                target = new { type = targetType, connectionString = targetConnectionString }
            }, Formatting.Indented);
        }

        public static string CreateSQLiteConnectionString(string path)
        {
            return $"Data Source={path}";
        }

        private static void Timeline(ref int changeId, int timelineId, string key, int ownerId, string updatedUtcTime, string environment, string deviceDisplayName,
            List<string> sql, params string[] changes)
        {
            // Each change template gets the next ChangeId and this timeline's id.
            foreach (var change in changes)
            {
                changeId++;
                sql.Add(string.Format(change, changeId, timelineId));
            }

            // With no display name, Details is the SQL null literal, not a quoted string.
            var details = deviceDisplayName == null ? "null" : Quote(JsonConvert.SerializeObject(new { deviceDisplayName }));
            // UpdateStateData records the last ChangeId given out so far; the doubled braces in
            // the interpolation come out as literal braces.
            sql.Add($"insert into Timeline values ({timelineId}, '{key}', {ownerId}, '{updatedUtcTime}', {changeId}, {Quote(environment)}, {details}, "
                + $"'update-{timelineId}', '{{\"lastChangeId\":{changeId}}}')");
        }

        private static string Create(int entityType, int entityId, object state)
        {
            return Change(1, entityType, entityId, state);
        }

        private static string Update(int entityType, int entityId, object state)
        {
            return Change(2, entityType, entityId, state);
        }

        private static string Delete(int entityType, int entityId, object state)
        {
            return Change(3, entityType, entityId, state);
        }

        private static string Change(int changeType, int entityType, int entityId, object state)
        {
            // {0} = ChangeId, {1} = TimelineId; the entity source id is the id the client gave the entity.
            return $"insert into Change values ({{0}}, {{1}}, {changeType}, {entityType}, {entityId}, 'src-{{1}}-{entityId}', "
                + Quote(JsonConvert.SerializeObject(state)).Replace("{", "{{").Replace("}", "}}") + ")";
        }

        private static object TimelineState(string displayName)
        {
            return new { displayName, typeName = "CyveTor/Tags", genericTypeName = "CyveTor/Generic/GroupList" };
        }

        private static object Group(string key)
        {
            return new { key };
        }

        private static object GroupList(params int[] groupIds)
        {
            return new { groupIds };
        }

        private static object Activity(string startTime, string endTime, int groupListId, string notes, bool? billable)
        {
            return new { startTime, endTime, groupListId, notes, billable };
        }

        private static string Quote(string value)
        {
            // Single quotes are doubled for an SQL string literal, so it's becomes 'it''s'.
            return "'" + value.Replace("'", "''") + "'";
        }
    }
}
