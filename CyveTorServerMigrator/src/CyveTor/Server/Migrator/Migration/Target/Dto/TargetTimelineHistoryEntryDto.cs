namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    public class TargetTimelineHistoryEntryDto
    {
        public string TimelinePublishKey { get; set; }

        public string EventType { get; set; }

        /// <summary>
        /// Serialized as given. The migration passes an expando with ownerId and reason.
        /// </summary>
        public object EventDetails { get; set; }

        public SystemEnvironment Environment { get; set; }
    }
}
