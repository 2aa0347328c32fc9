using System;

namespace CyveTor.Server.Migrator.Migration.Target
{
    /// <summary>
    /// Values are set once in the constructor and cannot change afterwards. LastUpdateUserId may be
    /// null.
    /// </summary>
    public class TimelineEnvironment
    {
        public SystemEnvironment Environment { get; private set; }

        public string DisplayName { get; private set; }

        public DateTime LastUpdateUtcTime { get; private set; }

        public int? LastUpdateUserId { get; private set; }

        public TimelineEnvironment(SystemEnvironment environment, string displayName, DateTime lastUpdateUtcTime, int? lastUpdateUserId)
        {
            Environment = environment;
            DisplayName = displayName;
            LastUpdateUtcTime = lastUpdateUtcTime;
            LastUpdateUserId = lastUpdateUserId;
        }
    }
}
