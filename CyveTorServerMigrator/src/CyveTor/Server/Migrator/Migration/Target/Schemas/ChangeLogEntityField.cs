namespace CyveTor.Server.Migrator.Migration.Target.Schemas
{
    /// <summary>
    /// A field, optionally referencing another entity type by name.
    /// </summary>
    public class ChangeLogEntityField
    {
        public string Name { get; private set; }

        public string ReferencedEntityTypeName { get; private set; }

        public ChangeLogEntityField(string name, string referencedEntityTypeName = null)
        {
            Name = name;
            // A non-null reference makes the schema order that type before this one.
            ReferencedEntityTypeName = referencedEntityTypeName;
        }
    }
}
