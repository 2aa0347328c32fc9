namespace CyveTor.Server.Migrator.Migration.Target.Schemas
{
    /// <summary>
    /// Field references are resolved against these exact strings.
    /// </summary>
    public static class EntityTypes
    {
        public static readonly string Activity = "activity";

        public static readonly string Group = "group";

        public static readonly string GroupList = "groupList";

        public static readonly string Folder = "folder";
    }
}
