namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    /// <summary>
    /// One field of an entity type in a timeline's serialized schema.
    /// </summary>
    public class TargetEntityFieldDto
    {
        public string Name { get; set; }

        public string ReferencedEntityTypeName { get; set; }
    }
}
