namespace Shared.Storage.Timelines
{
    /// <summary>
    /// ChangeLogKey is the key passed to GetChangesAsync.
    /// </summary>
    public class TimelineChangeLog
    {
        public string ChangeLogKey { get; set; }
    }
}
