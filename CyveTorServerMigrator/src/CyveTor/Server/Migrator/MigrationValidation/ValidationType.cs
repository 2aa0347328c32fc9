/*
 * Kinds of validation finding, each concerning a timeline.
 */
namespace CyveTor.Server.Migrator.MigrationValidation
{
    public enum ValidationType
    {
        DuplicateTimeline,
        TimelineWithoutKey,
        TimelineWithInvalidType,
        TimelineWithInvalidClientVersion,
    }
}
