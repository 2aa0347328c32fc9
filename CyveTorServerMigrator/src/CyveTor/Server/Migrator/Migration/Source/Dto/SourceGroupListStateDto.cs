namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// JSON State of a GroupList change; GroupIds is null when absent.
    /// </summary>
    public class SourceGroupListStateDto
    {
        public int[] GroupIds { get; set; }
    }
}
