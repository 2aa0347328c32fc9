/*
 * Byte codes 1 to 5 for source entity kinds: timeline, activity, group, group list and folder.
 */
namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    public static class SourceEntityTypes
    {
        public const byte Timeline = 1;
        public const byte Activity = 2;
        public const byte Group = 3;
        public const byte GroupList = 4;
        public const byte Folder = 5;
    }
}
