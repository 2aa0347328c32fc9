using System;

namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    public class TargetTimelineEnvironmentDto
    {
        public SystemEnvironment Environment { get; set; }

        public string DisplayName { get; set; }

        public DateTime LastUpdateUtcTime { get; set; }

        public int? LastUpdateUserId { get; set; }

        /// <summary>
        /// A flat copy of the environment. The migration passes DateTime.MinValue and a null user
        /// as the last update.
        /// </summary>
        public static TargetTimelineEnvironmentDto CreateFrom(TimelineEnvironment environment)
        {
            return new TargetTimelineEnvironmentDto
            {
                Environment = environment.Environment,
                DisplayName = environment.DisplayName,
                LastUpdateUtcTime = environment.LastUpdateUtcTime,
                LastUpdateUserId = environment.LastUpdateUserId
            };
        }
    }
}
