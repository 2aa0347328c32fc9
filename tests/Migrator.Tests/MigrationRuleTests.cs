using System;
using System.Collections.Generic;
using System.Dynamic;
using CyveTor.Server.Migrator;
using CyveTor.Server.Migrator.Infrastructure.Settings;
using CyveTor.Server.Migrator.Migration.Source;
using CyveTor.Server.Migrator.Migration.Source.Dto;
using CyveTor.Server.Migrator.Migration.Target;
using CyveTor.Server.Migrator.Migration.Target.PostgreSql;
using CyveTor.Server.Migrator.Migration.Target.SQLite;
using CyveTor.Server.Migrator.Migration.Target.Tables;
using Newtonsoft.Json;
using Xunit;

namespace Migrator.Tests
{
    [Collection("Console")]
    public class MigrationRuleTests
    {
        /// <summary>
        /// One user with id 1, matching the OwnerId that Timeline() sets.
        /// </summary>
        private static readonly SourceUserDto[] Users = { new SourceUserDto { UserId = 1, Username = "CORP\\alice" } };

        /// <summary>
        /// Each row breaks at most one check; each flag is the expected result of one check, where
        /// true means the check passed.
        /// </summary>
        [Theory]
        [InlineData("duplicate", false, true, true, true)]
        [InlineData("withoutKey", true, false, true, true)]
        [InlineData("invalidType", true, true, false, true)]
        [InlineData("invalidClientVersion", true, true, true, false)]
        [InlineData("valid", true, true, true, true)]
        public void TimelineChecks_FindTheirCase(string defect, bool noDuplicates, bool allWithKey, bool allSchemasValid, bool allClientVersionsValid)
        {
            // Only the second timeline varies: a null key, a key "a" that repeats the first one, a
            // Group instead of a GroupList generic type, or no client version.
            var timelines = new[]
            {
                Timeline("a", "CyveTor/Tags", "4.2.1.0"),
                Timeline(defect == "withoutKey" ? null : defect == "duplicate" ? "a" : "b",
                    "CyveTor/Tags", defect == "invalidClientVersion" ? null : "4.2",
                    defect == "invalidType" ? "CyveTor/Generic/Group" : "CyveTor/Generic/GroupList")
            };

            Assert.Equal(noDuplicates, timelines.CheckDuplicateTimelines(Users));
            Assert.Equal(allWithKey, timelines.CheckTimelinesWithoutKey(Users));
            Assert.Equal(allSchemasValid, timelines.CheckTimelineSchemas(Users));
            // The single-timeline check must agree with the list check for the varied timeline.
            Assert.Equal(allSchemasValid, timelines[1].IsTimelineTypeValid());
            Assert.Equal(allClientVersionsValid, timelines.CheckClientVersion(Users));
        }

        [Theory]
        [InlineData(null, "no timeline entry")]
        [InlineData(3, "timeline entry deleted")]
        [InlineData(2, null)]
        public void GetTimelineDeletedReason_FollowsTheTimelineEntry(int? entryChangeType, string reason)
        {
            var timeline = Timeline("a", "CyveTor/Tags", "1.0");
            timeline.CurrentTimelineEntryChange = entryChangeType == null ? null : new SourceChangeDto { ChangeType = entryChangeType.Value };

            Assert.Equal(reason, timeline.GetTimelineDeletedReason());
        }

        [Fact]
        public void CreateChange_WritesAllValuesOnCreate_TheChangedOnUpdate_NoneOnDelete()
        {
            var last = new Dictionary<int, Change>();
            // The id moves on only when a change is produced, so skipped changes use no sequence
            // number; the update therefore gets sequence 2.
            var id = RandomSequence.CreateNew();

            Change Next(int changeType, string notes, bool? billable, int entityId = 5)
            {
                var change = new SourceChangeDto
                {
                    ChangeType = changeType,
                    EntityType = SourceEntityTypes.Activity,
                    EntityId = entityId,
                    ActivityState = new SourceActivityStateDto
                    {
                        StartTime = new DateTime(2026, 3, 2, 8, 0, 0, DateTimeKind.Utc),
                        EndTime = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc),
                        GroupListId = 3,
                        Notes = notes,
                        Billable = billable
                    }
                }.CreateChange(last, id);
                if (change != null)
                {
                    // CreateChange compares against the last change kept for each entity, so the
                    // caller has to record every change it produces.
                    last[change.EntityId] = change;
                    id = id.Next();
                }
                return change;
            }

            var created = Next(1, "Planning", true);
            Assert.Equal(ChangeType.Create, created.ChangeType);
            Assert.Equal(@"{""startTime"":""2026-03-02T08:00:00Z"",""endTime"":""2026-03-02T09:00:00Z"",""groupListId"":3,""notes"":""Planning"",""billable"":true}",
                JsonConvert.SerializeObject(created.Values));

            var updated = Next(2, null, true);
            Assert.Equal(ChangeType.Update, updated.ChangeType);
            // An update writes only the values that differ from the last change: notes went from
            // "Planning" to null.
            Assert.Equal(@"{""notes"":null}", JsonConvert.SerializeObject(updated.Values));
            Assert.Equal(2, updated.ChangeId.Sequence);

            // An update identical to the last change produces nothing.
            Assert.Null(Next(2, null, true));

            var deleted = Next(3, null, true);
            Assert.Equal(ChangeType.Delete, deleted.ChangeType);
            Assert.Null(deleted.Values);

            // Deleting an entity that was never seen produces nothing, while an update to an
            // unseen entity becomes a Create.
            Assert.Null(Next(3, null, null, entityId: 6));
            Assert.Equal(ChangeType.Create, Next(2, "x", null, entityId: 7).ChangeType);
            // Changes to the timeline entity type are never turned into a Change here.
            Assert.Null(new SourceChangeDto { EntityType = SourceEntityTypes.Timeline, ChangeType = 1 }.CreateChange(last, id));
        }

        [Fact]
        public void CreateFromLegacy_SeparatesTheDotNetFrameworkVersionAndServicePackBySemicolons()
        {
            IDictionary<string, object> legacy = new ExpandoObject();
            // Both the colon and the comma become semicolons: "NETFramework:3.5,SP1" gives
            // "NETFramework;3.5;SP1".
            legacy["dotNetVersion"] = "NETFramework:3.5,SP1";

            Assert.Equal("NETFramework;3.5;SP1", SystemEnvironment.CreateFromLegacy((ExpandoObject)legacy)["dotNet"]);
        }

        [Theory]
        [InlineData("PostgreSql", "bytea")]
        [InlineData("SQLite", "blob")]
        public void TargetProviders_NameTheChangeLogTablesAsTheServerReadsThem(string type, string contentType)
        {
            // Only the script text and table names are checked, so the connection string is never
            // used.
            var settings = new DynamicSettings("{\"connectionString\":\"unused\"}", s => { });
            ITargetDatabaseProvider provider = type == "SQLite" ? new SQLiteTargetDatabaseProvider(settings) : new PostgreSqlTargetDatabaseProvider(settings);

            Assert.Equal("Cl_Ch_abc", provider.GetChangeLogChangeTableName("abc"));
            Assert.StartsWith("create table Cl_Ch_abc", provider.GetCreateChangeLogChangeTableScript("abc"));
            Assert.Contains($"Content {contentType} not null", provider.GetCreateChangeLogContentTableScript("abc"));
            Assert.Contains("primary key (EntityTypeId, EntitySourceId)", provider.GetCreateEntitySourceMapTableScript("abc"));
            Assert.Contains("primary key (DocumentType, Id)", provider.GetCreateDocumentDatabaseScript());
            Assert.Contains("create table Registry", provider.GetCreateDatabaseRegistryScript());
            Assert.Contains("create table Sequence", provider.GetCreateSequenceDatabaseScript());
        }

        [Theory]
        [InlineData("{\"source\":{\"type\":\"MsSql\"},\"target\":{\"type\":\"SQLite\"}}", "Unsupported source database type 'MsSql'")]
        [InlineData("{\"source\":{\"type\":\"SQLite\"},\"target\":{\"type\":\"Oracle\"}}", "Unsupported target database type 'Oracle'")]
        public void Settings_WithAnUnknownDatabaseType_AreRefused(string json, string message)
        {
            // The constructor checks both database types and throws before anything is opened.
            var exception = Assert.Throws<ArgumentException>(() => new CyveTor.Server.Migrator.Migration.ServerMigrator(new DynamicSettings(json, s => { })));
            Assert.Equal(message, exception.Message);
        }

        private static SourceTimelineDto Timeline(string key, string typeName, string clientVersion, string genericTypeName = null)
        {
            IDictionary<string, object> environment = new ExpandoObject();
            environment["deviceName"] = "PC";
            // A null client version leaves "applicationVersion" out entirely instead of storing
            // null.
            if (clientVersion != null)
            {
                environment["applicationVersion"] = clientVersion;
            }

            return new SourceTimelineDto
            {
                TimelineKey = key,
                OwnerId = 1,
                ClientEnvironment = (ExpandoObject)environment,
                CurrentTimelineEntryChange = new SourceChangeDto
                {
                    ChangeType = 1,
                    TimelineState = new SourceTimelineStateDto { DisplayName = "Work", TypeName = typeName, GenericTypeName = genericTypeName }
                }
            };
        }
    }
}
