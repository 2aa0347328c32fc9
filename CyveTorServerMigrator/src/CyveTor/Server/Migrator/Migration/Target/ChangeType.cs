/*
 * Byte-backed change kinds numbered from 1, so zero matches no member.
 */
namespace CyveTor.Server.Migrator.Migration.Target
{
    public enum ChangeType : byte
    {
        Create = 0x01,
        Update = 0x02,
        Delete = 0x03,
    }
}
