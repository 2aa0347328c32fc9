namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// One ServerFolderGroup row; the query has no ordering, so row order is unspecified.
    /// </summary>
    public class SourceServerFolderGroupDto
    {
        public int ServerFolderId { get; set; }

        public string TimelineType { get; set; }

        public string DisplayKey { get; set; }

        public int GroupType { get; set; }
    }
}
