namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    /// <summary>
    /// The content of a LegacyTimeline document, pointing to the publish key.
    /// </summary>
    public class TargetLegacyTimelineDto
    {
        public string PublishKey { get; set; }
    }
}
