namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// JSON State of a Timeline change; TypeName and GenericTypeName together select the schema.
    /// </summary>
    public class SourceTimelineStateDto
    {
        public string DisplayName { get; set; }

        public string TypeName { get; set; }

        public string GenericTypeName { get; set; }
    }
}
