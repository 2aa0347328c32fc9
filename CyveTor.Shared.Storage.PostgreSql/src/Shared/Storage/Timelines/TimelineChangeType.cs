namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Values start at 1, so a default 0 matches no member.
    /// </summary>
    public enum TimelineChangeType
    {
        Create = 1,
        Update = 2,
        Delete = 3
    }
}
