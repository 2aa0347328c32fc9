namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    /// <summary>
    /// The content of a ChangeLog document. CommitedRange is null when the log has no changes.
    /// </summary>
    public class TargetChangeLogDto
    {
        public RandomSequenceRangeDto CommitedRange { get; set; }

        public int Sequence { get; set; }

        public int EntityId { get; set; }

        public int ContentSize { get; set; }
    }
}
