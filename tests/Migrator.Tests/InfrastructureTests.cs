using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CyveTor.Server.Migrator;
using CyveTor.Server.Migrator.Infrastructure.ConsoleLogging;
using CyveTor.Server.Migrator.Infrastructure.Database;
using CyveTor.Server.Migrator.Infrastructure.Settings;
using CyveTor.Server.Migrator.Migration.Target.Schemas;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Migrator.Tests
{
    /// <summary>
    /// Tests in this collection never run in parallel, because they swap the process-wide
    /// Console.Out and the static ConsoleWriter flags.
    /// </summary>
    [Collection("Console")]
    public class InfrastructureTests
    {
        [Fact]
        public void Program_WithJsonFlag_WritesEachConsoleEntryAsAJsonLine_AndLogsTheStart()
        {
            // A new file name for each run ("N" gives 32 hex digits with no hyphens), so runs
            // never share a settings file.
            var settingsFile = Path.Combine(Path.GetTempPath(), $"migrator-settings-{Guid.NewGuid():N}.json");
            // Empty sections are enough for the settings to load; the run fails on the command
            // 'convert' before any database is used.
            File.WriteAllText(settingsFile, "{\"source\":{},\"target\":{}}");
            var output = new StringWriter();
            var previousOutput = Console.Out;
            Console.SetOut(output);
            try
            {
                // Main is non-public and static, so it is called through reflection; its one
                // string[] parameter is wrapped in the object[] of arguments.
                var exitCode = (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { new[] { "convert", settingsFile, "-json" } });
                Assert.Equal(1, exitCode);
            }
            finally
            {
                Console.SetOut(previousOutput);
                // "-json" leaves the static switch on, so it is reset here or later tests in the
                // collection would get JSON output.
                ConsoleWriter.UseSerializableOutput = false;
                File.Delete(settingsFile);
            }

            // In JSON mode every console entry is one JSON object per line; blank lines are
            // dropped before parsing.
            var entries = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToArray();
            Assert.All(entries, e => Assert.Equal("Error", (string)e["entryType"]));
            Assert.StartsWith("System.ArgumentException: Invalid command option 'convert'", (string)entries[0]["text"]);
            Assert.Equal("{\"entryType\":\"Error\",\"text\":\"Database migration failed!\",\"lineEnding\":\"End\"}", entries.Last().ToString(Newtonsoft.Json.Formatting.None));

            // The log file lives under the temp path and is not reset, so the test only looks for
            // text in it.
            var log = File.ReadAllText(Path.Combine(Path.GetTempPath(), "CyveTor", "Server", "Logs", "Migrator.log"));
            Assert.Contains($"StartLogEntry {{\"ApplicationName\"", log);
            // The log stores the path JSON-escaped, so each backslash of a Windows path appears
            // doubled.
            Assert.Contains(settingsFile.Replace("\\", "\\\\"), log);
        }

        [Theory]
        [InlineData(false, "Reading... 0% 50% [Completed]\n")]
        [InlineData(true, "Reading... \n0% \n50% \n[Completed]\n")]
        public void ConsoleWriter_PreferContinue_EndsTheLineOnlyWithNewLineInsteadPreferContinue(bool newLineInsteadPreferContinue, string expected)
        {
            // NewLine is fixed to "\n" so the expected strings hold on every platform.
            var output = new StringWriter { NewLine = "\n" };
            var previousOutput = Console.Out;
            Console.SetOut(output);
            ConsoleWriter.UseNewLineInsteadPreferContinue = newLineInsteadPreferContinue;
            try
            {
                // PreferContinue keeps the text on the current line unless
                // UseNewLineInsteadPreferContinue is set; End always ends the line.
                ConsoleWriter.Info("Reading... ", ConsoleLineEnding.PreferContinue);
                ConsoleWriter.Info("0% ", ConsoleLineEnding.PreferContinue);
                ConsoleWriter.Info("50% ", ConsoleLineEnding.PreferContinue);
                ConsoleWriter.Info("[Completed]", ConsoleLineEnding.End);
            }
            finally
            {
                Console.SetOut(previousOutput);
                ConsoleWriter.UseNewLineInsteadPreferContinue = false;
            }

            Assert.Equal(expected, output.ToString());
        }

        [Fact]
        public void DynamicSettings_ReadsNestedSections_AndReportsMissingKeys()
        {
            var messages = new List<string>();
            var settings = new DynamicSettings(
                "{\"source\":{\"type\":\"SQLite\",\"connectionString\":\"Data Source=a.db\"},\"target\":{\"type\":\"PostgreSql\",\"port\":5432}}",
                messages.Add);

            var source = settings.Get<DynamicSettings>("source");
            var target = settings.Get<DynamicSettings>("target");

            Assert.Equal("Data Source=a.db", source.Get<string>("connectionString"));
            Assert.Equal(5432, target.Get<int>("port"));
            Assert.Null(target.Get<string>("connectionString"));
            // Only a missing key is reported, named by its dotted path from the root section; the
            // found keys add no message.
            Assert.Equal(new[] { "Setting 'target.connectionString' not found." }, messages);
        }

        [Theory]
        [InlineData("create table A(x int)\r\nGO\r\n\r\ncreate table B(y int)\r\n  go  \r\n", new[] { "create table A(x int)", "create table B(y int)" })]
        [InlineData("go\ninsert into A values (1)\ninsert into A values (2)", new[] { "insert into A values (1)\r\ninsert into A values (2)" })]
        public void ScriptHelper_SplitsTheScriptAtGoLines(string script, string[] expected)
        {
            // Commands are brought back to "\r\n" so the expected data matches whatever
            // Environment.NewLine is.
            var commands = ScriptHelper.GetScriptCommands(script).Select(c => c.Replace(Environment.NewLine, "\r\n")).ToArray();

            Assert.Equal(expected, commands);
        }

        [Theory]
        [InlineData("CyveTor/Documents", "folder,group,activity")]
        [InlineData("CyveTor/Tags", "group,groupList,activity")]
        public void ChangeLogSchema_SortsEntityTypesAfterTheTypesTheyReference(string timelineType, string expected)
        {
            var schema = TimelineTypeSchemaMap.GetSchema(timelineType, null);

            // A type must come after every type it references, e.g. "group" before "activity".
            Assert.Equal(expected, string.Join(",", schema.EntityTypesSortedByDependencies.Select(et => et.Name)));
        }
    }
}
