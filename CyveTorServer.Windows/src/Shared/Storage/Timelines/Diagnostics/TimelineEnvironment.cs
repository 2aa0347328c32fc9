namespace Shared.Storage.Timelines.Diagnostics
{
    // The "TimelineEnvironment" document: the device and application that publish a timeline.
    public class TimelineEnvironment
    {
    }
}
