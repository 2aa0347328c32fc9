namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// One ServerFolder row, read in ServerFolderId order.
    /// </summary>
    public class SourceServerFolderDto
    {
        public int ServerFolderId { get; set; }

        public string Name { get; set; }
    }
}
