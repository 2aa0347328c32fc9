namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// Parsed from the timeline's JSON Details column; null when that column is null.
    /// </summary>
    public class SourceTimelineDetailsDto
    {
        public string DeviceDisplayName { get; set; }
    }
}
