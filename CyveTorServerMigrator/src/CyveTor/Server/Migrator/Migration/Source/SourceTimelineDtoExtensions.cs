using System;
using System.Linq;
using CyveTor.Server.Migrator.Infrastructure;
using CyveTor.Server.Migrator.Infrastructure.ConsoleLogging;
using CyveTor.Server.Migrator.Migration.Source.Dto;
using CyveTor.Server.Migrator.Migration.Target;
using CyveTor.Server.Migrator.Migration.Target.Schemas;
using CyveTor.Server.Migrator.MigrationValidation;

namespace CyveTor.Server.Migrator.Migration.Source
{
    /// <summary>
    /// Validation and display helpers for source timelines. Each check logs every offender and
    /// returns true only when there are none.
    /// </summary>
    public static class SourceTimelineDtoExtensions
    {
        /// <summary>
        /// Null means the timeline is live; otherwise the text gives the reason it counts as
        /// deleted.
        /// </summary>
        public static string GetTimelineDeletedReason(this SourceTimelineDto timeline)
        {
            if (timeline.CurrentTimelineEntryChange == null)
            {
                return "no timeline entry";
            }

            if (timeline.CurrentTimelineEntryChange.ChangeType == (int)ChangeType.Delete)
            {
                return "timeline entry deleted";
            }

            return null;
        }

        public static bool CheckDuplicateTimelines(this SourceTimelineDto[] timelines, SourceUserDto[] users)
        {
            // Keyless timelines are skipped here and are reported by CheckTimelinesWithoutKey
            // instead.
            var duplicates = timelines
                .Where(t => t.TimelineKey != null)
                .GroupBy(t => t.TimelineKey)
                .Where(g => g.Count() > 1)
                .ToArray();

            foreach (var duplicate in duplicates)
            {
                Report(ValidationMessageType.Error, ValidationType.DuplicateTimeline,
                    $"Timeline key '{duplicate.Key}' is used by {duplicate.Count()} timelines (all but the latest get a new key): "
                    + string.Join("; ", duplicate.Select(t => t.GetTimelineText(users))));
            }

            return !duplicates.Any();
        }

        public static bool CheckTimelinesWithoutKey(this SourceTimelineDto[] timelines, SourceUserDto[] users)
        {
            return Check(timelines, users, t => t.TimelineKey != null, ValidationMessageType.Warning, ValidationType.TimelineWithoutKey,
                "Timeline without key (a key will be generated)");
        }

        public static bool CheckTimelineSchemas(this SourceTimelineDto[] timelines, SourceUserDto[] users)
        {
            return Check(timelines, users, t => t.IsTimelineTypeValid(), ValidationMessageType.Error, ValidationType.TimelineWithInvalidType,
                "Timeline with invalid type (it will not be migrated)");
        }

        public static bool CheckClientVersion(this SourceTimelineDto[] timelines, SourceUserDto[] users)
        {
            // Passes only when applicationVersion is present and parses as a Version; "2.1"
            // passes, but "2" fails because a minor part is required.
            return Check(timelines, users, t => Version.TryParse(t.ClientEnvironment.GetValueOrDefault("applicationVersion")?.ToString(), out _),
                ValidationMessageType.Warning, ValidationType.TimelineWithInvalidClientVersion,
                "Timeline with missing or invalid client application version");
        }

        public static bool IsTimelineTypeValid(this SourceTimelineDto timeline)
        {
            var state = timeline.CurrentTimelineEntryChange?.TimelineState;
            // Valid only when a Timeline-entity state exists and the schema map knows its type
            // name pair.
            return state != null && TimelineTypeSchemaMap.GetSchema(state.TypeName, state.GenericTypeName) != null;
        }

        public static string GetTimelineText(this SourceTimelineDto timeline, SourceUserDto[] users)
        {
            var state = timeline.CurrentTimelineEntryChange?.TimelineState;
            // Falls back to the numeric owner id when no user matches.
            var owner = users.FirstOrDefault(u => u.UserId == timeline.OwnerId)?.Username ?? timeline.OwnerId.ToString();
            var device = timeline.ClientEnvironment.GetValueOrDefault("deviceName");
            return $"'{state?.DisplayName}' (id {timeline.TimelineId}, key {timeline.TimelineKey ?? "-"}, type {state?.TypeName}, "
                + $"owner {owner}, device {device}, updated {timeline.UpdatedUtcTime:yyyy-MM-dd HH:mm:ss})";
        }

        private static bool Check(SourceTimelineDto[] timelines, SourceUserDto[] users, Func<SourceTimelineDto, bool> isValid,
            ValidationMessageType messageType, ValidationType validationType, string message)
        {
            var invalidTimelines = timelines.Where(t => !isValid(t)).ToArray();
            foreach (var timeline in invalidTimelines)
            {
                Report(messageType, validationType, $"{message}: {timeline.GetTimelineText(users)}");
            }

            return !invalidTimelines.Any();
        }

        /// <summary>
        /// Errors go to ConsoleWriter.Error; every other message type is written as a warning.
        /// </summary>
        private static void Report(ValidationMessageType messageType, ValidationType validationType, string message)
        {
            if (messageType == ValidationMessageType.Error)
            {
                ConsoleWriter.Error($"{validationType}: {message}", false);
            }
            else
            {
                ConsoleWriter.Warning($"{validationType}: {message}", ConsoleLineEnding.End);
            }
        }
    }
}
