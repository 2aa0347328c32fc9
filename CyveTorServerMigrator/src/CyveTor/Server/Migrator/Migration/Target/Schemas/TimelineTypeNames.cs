/*
 * Slash-separated timeline type names, all prefixed with "CyveTor/"; the two generic kinds add a
 * "Generic/" segment.
 */
namespace CyveTor.Server.Migrator.Migration.Target.Schemas
{
    public static class TimelineTypeNames
    {
        public const string Tags = "CyveTor/Tags";
        public const string ComputerUsage = "CyveTor/ComputerUsage";
        public const string Applications = "CyveTor/Applications";
        public const string Documents = "CyveTor/Documents";
        public const string GenericGroup = "CyveTor/Generic/Group";
        public const string GenericGroupList = "CyveTor/Generic/GroupList";
    }
}
