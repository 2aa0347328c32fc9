namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    /// <summary>
    /// Entity types appear in the schema's dependency-sorted order.
    /// </summary>
    public class TargetEntityTypeDto
    {
        public string Name { get; set; }

        public string KeyFieldName { get; set; }

        public TargetEntityFieldDto[] Fields { get; set; }
    }
}
