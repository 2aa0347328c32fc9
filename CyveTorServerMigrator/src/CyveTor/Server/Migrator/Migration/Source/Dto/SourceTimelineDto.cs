using System;
using System.Dynamic;

namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// One Timeline row together with its latest Timeline-entity change.
    /// </summary>
    public class SourceTimelineDto
    {
        public int TimelineId { get; set; }

        public string TimelineKey { get; set; }

        public int OwnerId { get; set; }

        public DateTime UpdatedUtcTime { get; set; }

        public long CurrentChangeId { get; set; }

        /// <summary>
        /// Never null when built by SourceDatabase, because a null column becomes an empty object.
        /// </summary>
        public ExpandoObject ClientEnvironment { get; set; }

        public SourceTimelineDetailsDto Details { get; set; }

        public string UpdateStateKey { get; set; }

        public string UpdateStateData { get; set; }

        /// <summary>
        /// Null when the timeline has no Timeline-entity change at all.
        /// </summary>
        public SourceChangeDto CurrentTimelineEntryChange { get; set; }
    }
}
