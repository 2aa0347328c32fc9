namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// JSON State of a change whose EntityType is Folder.
    /// </summary>
    public class SourceFolderStateDto
    {
        public string Key { get; set; }
    }
}
