namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    /// <summary>
    /// Refers to a change log by its key.
    /// </summary>
    public class TargetTimelineChangeLogDto
    {
        public string ChangeLogKey { get; set; }
    }
}
