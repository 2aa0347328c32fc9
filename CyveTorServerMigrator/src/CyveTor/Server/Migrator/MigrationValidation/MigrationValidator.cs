using System.Linq;
using CyveTor.Server.Migrator.Infrastructure.ConsoleLogging;
using CyveTor.Server.Migrator.Infrastructure.Settings;
using CyveTor.Server.Migrator.Migration.Source;

namespace CyveTor.Server.Migrator.MigrationValidation
{
    /// <summary>
    /// Checks the source database only; nothing is written anywhere.
    /// </summary>
    public class MigrationValidator
    {
        private readonly SourceDatabase _source;

        public MigrationValidator(DynamicSettings settings)
        {
            _source = new SourceDatabase(settings.Get<DynamicSettings>("source"));
        }

        public bool Execute()
        {
            // If the version check fails, no timelines are read and no further check runs.
            if (!_source.CheckSourceDatabaseVersion())
            {
                return false;
            }

            ConsoleWriter.Info("Reading timelines from source... ", ConsoleLineEnding.Continue);
            var timelines = _source.GetTimelines();
            var users = _source.GetUsers();
            ConsoleWriter.Info($"[{timelines.Length} timelines found]", ConsoleLineEnding.End);

            // Deleted timelines are only reported here. They are left out of every check below, so
            // their problems never fail validation.
            foreach (var timeline in timelines.Where(t => t.GetTimelineDeletedReason() != null))
            {
                ConsoleWriter.Info($"Timeline {timeline.GetTimelineText(users)} is marked as deleted ({timeline.GetTimelineDeletedReason()}); "
                    + "it will not be migrated.", ConsoleLineEnding.End);
            }

            var timelinesToMigrate = timelines
                .Where(t => t.GetTimelineDeletedReason() == null)
                .ToArray();

            // Every check runs and prints its findings, also after a failed one.
            var validated = timelinesToMigrate.CheckDuplicateTimelines(users);
            // The non-short-circuit &= is what keeps later checks running after one returns false.
            validated &= timelinesToMigrate.CheckTimelinesWithoutKey(users);
            validated &= timelinesToMigrate.CheckTimelineSchemas(users);
            validated &= timelinesToMigrate.CheckClientVersion(users);
            return validated;
        }
    }
}
