namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// JSON State of a Group change; FolderId is null when absent.
    /// </summary>
    public class SourceGroupStateDto
    {
        public string Key { get; set; }

        public int? FolderId { get; set; }
    }
}
