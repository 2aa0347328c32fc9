namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    /// <summary>
    /// The content of a CategoryGroup document. Key keeps the display key's original casing.
    /// </summary>
    public class TargetCategoryGroupDto
    {
        public string Key { get; set; }

        public int GroupType { get; set; }
    }
}
