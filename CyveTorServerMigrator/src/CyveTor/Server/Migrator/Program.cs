/*
 * Runs the server database migrator as a console program: it starts the application log, records
 * system info, reads the operation and settings path from the arguments, runs migration or
 * validation, and turns the outcome into a process exit code. Positional arguments and
 * dash-prefixed flags are separated first. Flags switch console output modes before any work, and
 * the settings text is loaded before the chosen operation runs. Exit code 0 means success, and
 * every reported or thrown failure yields 1.
 */
using System;
using System.IO;
using System.Linq;

using Oblatix.CyveTor.Shared.Logging.LogEntries;
using CyveTor.Server.Migrator.Infrastructure.ConsoleLogging;
using CyveTor.Server.Migrator.Infrastructure.Logging;
using CyveTor.Server.Migrator.Infrastructure.Settings;
using CyveTor.Server.Migrator.Migration;
using CyveTor.Server.Migrator.MigrationValidation;

namespace CyveTor.Server.Migrator
{
    public class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                // ApplicationLog is initialized first because constructing WindowsSystemInfo can
                // write errors to it when platform or registry probing fails.
                ApplicationLog.Initialize(Path.Combine(Path.GetTempPath(), "CyveTor", "Server", "Logs", "Migrator.log"), LogEntryType.Info);
                // Null configuration arguments are passed, and the explicit 1.0 becomes the logged
                // application version in place of the assembly's own.
                SystemInfo.Current = new WindowsSystemInfo(args, null, new Version(1, 0));
                ApplicationLog.WriteStartupInfo();

                try
                {
                    // Arguments not starting with '-' are positional: the first is the operation
                    // and the second is the settings path, with defaults when absent. For example,
                    // 'validate -json custom.json' gives operation 'validate', settings
                    // 'custom.json' and flags ['json'].
                    string operation = args.Where(arg => !arg.StartsWith("-")).ToArray().ElementAtOrDefault(0) ?? "migrate";
                    string settingsFile = args.Where(arg => !arg.StartsWith("-")).ToArray().ElementAtOrDefault(1) ?? "CyveTorServerMigratorSettings.json";
                    // Leading dashes and spaces are trimmed, so '-json' and '--json' match the
                    // same flag; the checks below are exact and case-sensitive.
                    var flags = args.Where(arg => arg.StartsWith("-")).Select(arg => arg.TrimStart('-', ' ')).ToArray();

                    if (flags.Contains("json"))
                    {
                        ConsoleWriter.Serializer = "json";
                        ConsoleWriter.UseSerializableOutput = true;
                    }

                    if (flags.Contains("newlineinsteadprefercontinue"))
                    {
                        ConsoleWriter.UseNewLineInsteadPreferContinue = true;
                    }

                    // A missing or unreadable settings file throws here and is reported by the
                    // catch below, ending with exit code 1.
                    DynamicSettings settings = new DynamicSettings(File.ReadAllText(settingsFile), Console.WriteLine);

                    // Removes a log file left in the working directory; this is a different path
                    // from the one given to ApplicationLog.
                    if (File.Exists("CyveTorMigrator.log"))
                        File.Delete("CyveTorMigrator.log");

                    // The helper's exit code is returned unchanged, so the failure message after
                    // the catch is not printed when a helper returns 1.
                    switch (operation)
                    {
                        case "migrate":
                            return Migrate(settings);
                        case "validate":
                            return Validate(settings);
                        default:
                            throw new ArgumentException($"Invalid command option '{operation}'");
                    }
                }
                catch (Exception exception)
                {
                    ConsoleWriter.Error(exception.ToString(), false);
                }

                // Reached only after an exception in the block above, such as an unknown operation
                // or an unreadable settings file.
                ConsoleWriter.Error("Database migration failed!", false);
                return 1;
            }
            finally
            {
                // Runs on every exit path, including the returns from inside the switch.
                ApplicationLog.WriteShutdownInfo();
            }
        }

        private static int Migrate(DynamicSettings settings)
        {
            try
            {
                ServerMigrator migrator = new ServerMigrator(settings);
                MigratorResult result = migrator.Execute(false);

                // CompletedWithErrors counts as success for the exit code; any other result falls
                // through to return 1 without a message.
                if (result == MigratorResult.Success || result == MigratorResult.CompletedWithErrors)
                {
                    ConsoleWriter.Success("Database migration successful!");
                    return 0;
                }
            }
            catch (Exception exception)
            {
                ConsoleWriter.Error(exception.ToString(), false);
            }

            return 1;
        }

        private static int Validate(DynamicSettings settings)
        {
            try
            {
                MigrationValidator validator = new MigrationValidator(settings);
                bool validated = validator.Execute();

                // A false result does not throw; it prints a warning and leads to exit code 1.
                if (validated)
                {
                    ConsoleWriter.Success("Database validation successful!");
                    return 0;
                }
                else
                {
                    ConsoleWriter.EmptyLine();
                    ConsoleWriter.Warning("Database validation completed with warnings/errors!", ConsoleLineEnding.End);
                }
            }
            catch (Exception exception)
            {
                ConsoleWriter.Error(exception.ToString(), false);
            }

            return 1;
        }
    }
}
