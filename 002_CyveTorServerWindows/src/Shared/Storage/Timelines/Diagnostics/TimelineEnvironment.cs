using System.Collections.Generic;

namespace Shared.Storage.Timelines.Diagnostics
{
    // The "TimelineEnvironment" document: the device and application that publish a timeline.
    public class TimelineEnvironment
    {
        public Dictionary<string, string> Environment { get; set; }

        public string DisplayName { get; set; }
    }
}
