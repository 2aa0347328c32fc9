using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using CyveTor.Server.Migrator;
using CyveTor.Server.Migrator.Infrastructure.Settings;
using CyveTor.Server.Migrator.Migration;
using CyveTor.Tests.Shared;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Migrator.Tests
{
    /// <summary>
    /// In the console collection because Program writes to Console and some tests redirect it.
    /// </summary>
    [Collection("Console")]
    public class MigrationJobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("migrator-tests").FullName;

        [Fact]
        public void Migrate_IntoEmptyPostgreSql_WritesTheServerDatabase_AndRefusesANonEmptyOne()
        {
            using (var database = new TestPostgreSqlDatabase())
            {
                var connectionString = database.ConnectionString;
                var source = Path.Combine(_folder, "legacy.db");
                LegacyDatabaseBuilder.Create(source);
                var settings = new DynamicSettings(LegacyDatabaseBuilder.CreateSettingsJson(source, "PostgreSql", connectionString), s => { });

                // The duplicate key and the client without version are findings: the migration completes with errors.
                Assert.Equal(MigratorResult.CompletedWithErrors, new ServerMigrator(settings).Execute(false));

                using (var connection = new NpgsqlConnection(connectionString))
                {
                    connection.Open();
                    Assert.Equal(3L, Scalar(connection, "select count(*) from Registry where RegistryKey in "
                        + "('DatabaseVersion/Document/1.0.4.0', 'DatabaseVersion/Timeline/1.0.0.0', 'DatabaseVersion/Sequence/1.0.0.0')"));
                    // The user key is "Windows/" followed by the legacy user name; the doubled
                    // backslash in C# is a single one in SQL.
                    Assert.Equal("Alice Smith", Scalar(connection, "select Content->>'name' from Document where DocumentType = 'User' and Key = 'Windows/CORP\\alice'"));
                    Assert.Equal(3L, Scalar(connection, "select count(*) from Document where DocumentType = 'Timeline'"));
                    // The deleted timeline must not be migrated at all.
                    Assert.Equal(0L, Scalar(connection, $"select count(*) from Document where Id = '{LegacyDatabaseBuilder.DeletedTimelineKey}'"));
                    Assert.Equal(2, Scalar(connection, "select Value from Sequence where Name = 'Document/User/Id'"));

                    var changeLogKey = (string)Scalar(connection,
                        $"select Content->'publicChangeLog'->>'changeLogKey' from Document where DocumentType = 'Timeline' and Id = '{LegacyDatabaseBuilder.AliceTimelineKey}'");
                    // LastSequence matches the 13 changes that are read back from the content
                    // table below.
                    Assert.Equal(13, Scalar(connection, $"select LastSequence from Cl_Ch_{changeLogKey} where ContentId = 1"));
                    Assert.Equal(8L, Scalar(connection, $"select count(*) from Cl_Sm_{changeLogKey}"));
                    Assert.Equal(9, Scalar(connection, $"select Value from Sequence where Name = 'Timeline/Content/{changeLogKey}/Id'"));

                    // The change-log content is a gzip-compressed JSON array of changes.
                    var changes = JArray.Parse(Unzip((byte[])Scalar(connection, $"select Content from Cl_Co_{changeLogKey} where ContentId = 1")));
                    Assert.Equal(13, changes.Count);
                    // WithoutIds removes ChangeId and Sequence, which differ from run to run, so
                    // the rest can be compared as exact text.
                    Assert.Equal(
                        @"{""ChangeType"":2,""EntityType"":""activity"",""EntityId"":7,""Values"":{""endTime"":""2026-03-02T10:30:00Z"",""notes"":""Sprint planning""}}",
                        WithoutIds(changes[7]));
                }

                // A second run into the same database fails because the target is no longer empty.
                Assert.Equal(MigratorResult.Failed, new ServerMigrator(settings).Execute(false));
            }
        }

        [Fact]
        public void Program_MigratesIntoANewSQLiteFile_AndFailsOnANonEmptyTargetOrAnUnknownCommand()
        {
            var source = Path.Combine(_folder, "legacy.db");
            var target = Path.Combine(_folder, "target.db");
            var settingsFile = Path.Combine(_folder, "settings.json");
            // No findings, so the run must succeed and exit with 0.
            LegacyDatabaseBuilder.Create(source, withFindings: false);
            File.WriteAllText(settingsFile, LegacyDatabaseBuilder.CreateSettingsJson(source, "SQLite", LegacyDatabaseBuilder.CreateSQLiteConnectionString(target)));

            Assert.Equal(0, RunProgram("migrate", settingsFile));

            using (var connection = new System.Data.SQLite.SQLiteConnection(LegacyDatabaseBuilder.CreateSQLiteConnectionString(target)))
            {
                connection.Open();
                var changeLogKey = (string)Scalar(connection,
                    $"select json_extract(Content, '$.publicChangeLog.changeLogKey') from Document where DocumentType = 'Timeline' and Id = '{LegacyDatabaseBuilder.BobTimelineKey}'");
                var changes = JArray.Parse(Unzip((byte[])Scalar(connection, $"select Content from Cl_Co_{changeLogKey} where ContentId = 1")));
                Assert.Equal(10, changes.Count);
                // A delete change carries Values null.
                Assert.Equal(@"{""ChangeType"":3,""EntityType"":""activity"",""EntityId"":7,""Values"":null}", WithoutIds(changes[7]));
                // The new database holds exactly the three version entries in Registry.
                Assert.Equal(3L, Scalar(connection, "select count(*) from Registry"));
            }

            // Running again into the now non-empty file fails; an unknown command also exits with
            // 1.
            Assert.Equal(1, RunProgram("migrate", settingsFile));
            Assert.Equal(1, RunProgram("convert", settingsFile));
        }

        [Fact]
        public void Migrate_ATimelineThatThrows_CompletesWithErrors()
        {
            var source = Path.Combine(_folder, "legacy.db");
            LegacyDatabaseBuilder.Create(source, withFindings: false);
            using (var connection = new System.Data.SQLite.SQLiteConnection(LegacyDatabaseBuilder.CreateSQLiteConnectionString(source)))
            {
                connection.Open();
                // '{' is not valid JSON, so the last change of one timeline cannot be read; the
                // other timelines still migrate, which makes the result CompletedWithErrors rather
                // than Failed.
                Scalar(connection, "update Change set State = '{' where ChangeId = (select max(ChangeId) from Change where TimelineId = 2)");
            }
            var settings = new DynamicSettings(LegacyDatabaseBuilder.CreateSettingsJson(source, "SQLite",
                LegacyDatabaseBuilder.CreateSQLiteConnectionString(Path.Combine(_folder, "target.db"))), s => { });

            Assert.Equal(MigratorResult.CompletedWithErrors, new ServerMigrator(settings).Execute(false));
        }

        [Theory]
        [InlineData(true, 1, "DuplicateTimeline: Timeline key 'timeline-alice' is used by 2 timelines")]
        [InlineData(false, 0, "Database validation successful!")]
        public void Program_Validate_PrintsTheFindings(bool withFindings, int exitCode, string expectedOutput)
        {
            var source = Path.Combine(_folder, "legacy.db");
            var settingsFile = Path.Combine(_folder, "settings.json");
            LegacyDatabaseBuilder.Create(source, withFindings);
            File.WriteAllText(settingsFile, LegacyDatabaseBuilder.CreateSettingsJson(source, "SQLite", "Data Source=unused.db"));

            var output = new StringWriter();
            var previousOutput = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.Equal(exitCode, RunProgram("validate", settingsFile));
            }
            finally
            {
                Console.SetOut(previousOutput);
            }

            Assert.Contains(expectedOutput, output.ToString());
            // The client-version finding is printed only when the source has findings.
            Assert.Equal(withFindings, output.ToString().Contains("TimelineWithInvalidClientVersion"));
        }

        public void Dispose()
        {
            // Recursive delete, because each test leaves database files in the folder.
            Directory.Delete(_folder, true);
        }

        private static int RunProgram(params string[] args)
        {
            // Main returns an int exit code, which Invoke hands back boxed.
            return (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        /// <summary>
        /// ExecuteScalar gives the first column of the first row; for the update it is called only
        /// for its effect. Both providers return counts as long, hence the 3L literals.
        /// </summary>
        private static object Scalar(System.Data.IDbConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }

        private static string Unzip(byte[] content)
        {
            using (var zip = new GZipStream(new MemoryStream(content), CompressionMode.Decompress))
            using (var reader = new StreamReader(zip))
            {
                return reader.ReadToEnd();
            }
        }

        private static string WithoutIds(JToken change)
        {
            // The ChangeId format is checked before it is removed: 10 digits, a hyphen, then 16
            // lowercase hex digits.
            Assert.Matches(@"^\d{10}-[0-9a-f]{16}$", (string)change["ChangeId"]);
            ((JObject)change).Remove("ChangeId");
            ((JObject)change).Remove("Sequence");
            return change.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
