namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    /// <summary>
    /// The content of a TimelineLastUpdate document. The update time goes in UpdatedUtcTime.
    /// </summary>
    public class TargetTimelineLastUpdateDto
    {
        public SystemEnvironment Environment { get; set; }
    }
}
