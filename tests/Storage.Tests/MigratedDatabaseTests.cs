using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using CyveTor.Server.Migrator.Migration;
using CyveTor.Tests.Shared;
using Newtonsoft.Json.Linq;
using Npgsql;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines;
using Xunit;
using MigratorSettings = CyveTor.Server.Migrator.Infrastructure.Settings.DynamicSettings;

namespace CyveTor.Storage.Tests
{
    /// <summary>A database that the migrator wrote, read through the storage providers.</summary>
    public sealed class MigratedDatabaseTests : IDisposable
    {
        private readonly StorageDatabase _db = new StorageDatabase();

        public MigratedDatabaseTests()
        {
            var legacyPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.db");
            try
            {
                LegacyDatabaseBuilder.Create(legacyPath, false);
                var settings = new MigratorSettings(LegacyDatabaseBuilder.CreateSettingsJson(legacyPath, "PostgreSql", _db.ConnectionString), s => { });
                Assert.Equal(MigratorResult.Success, new ServerMigrator(settings).Execute(false));
            }
            finally
            {
                NpgsqlConnection.ClearAllPools();
                File.Delete(legacyPath);
            }
        }

        public void Dispose()
        {
            _db.Dispose();
        }

        [Fact]
        public async Task MigratedDatabase_IsTakenAsCurrent_AndItsDocumentsRead()
        {
            const string registry = "select RegistryKey, Timestamp from Registry order by RegistryKey";
            var before = _db.QueryStrings(registry);

            _db.UpdateAll();

            Assert.Equal(before, _db.QueryStrings(registry));
            var user = await _db.Container.Resolve<DocumentDatabase>().GetAsync("User", "1", CancellationToken.None);
            Assert.Equal("Windows/CORP\\alice", user.Key);
            Assert.Equal("CORP\\alice", JObject.Parse(user.Content)["username"]);
        }

        [Fact]
        public async Task Timeline_ReadsBackItsChanges()
        {
            var timelines = _db.Container.Resolve<ITimelineDatabase>();

            var timeline = await timelines.GetTimelineAsync(LegacyDatabaseBuilder.AliceTimelineKey, CancellationToken.None);
            var changes = await timelines.GetChangesAsync(timeline.PublicChangeLog.ChangeLogKey, 1, CancellationToken.None);

            Assert.Equal(("1", "Alice's work", "env-alice-pc"), (timeline.Owner, timeline.Name, timeline.EnvironmentId));
            Assert.Equal(Enumerable.Range(1, changes.Length), changes.Select(c => c.Sequence));
            var activities = new Dictionary<int, JObject>();
            foreach (var change in changes.Where(c => c.EntityType == "activity"))
            {
                if (change.ChangeType == TimelineChangeType.Create)
                    activities[change.EntityId] = change.Values;
                else if (change.ChangeType == TimelineChangeType.Update)
                    activities[change.EntityId].Merge(change.Values);
                else
                    Assert.True(activities.Remove(change.EntityId) && change.Values == null);
            }
            Assert.Equal(new[] { "2026-03-02T08:00:00Z Sprint planning", "2026-03-03T09:00:00Z " },
                activities.Values.Select(a => $"{a.Value<DateTime>("startTime"):yyyy-MM-ddTHH:mm:ssZ} {a["notes"]}").OrderBy(a => a));

            var later = await timelines.GetChangesAsync(timeline.PublicChangeLog.ChangeLogKey, changes.Length, CancellationToken.None);
            Assert.Equal(changes.Length, later.Single().Sequence);
            Assert.Equal(2, (await timelines.GetTimelinesAsync(CancellationToken.None)).Length);
        }
    }
}
