/*
 * Kinds of log entry, numbered Error 1, Info 2, Debug 3.
 */
namespace CyveTor.Server.Migrator.Infrastructure.Logging
{
    public enum LogEntryType
    {
        Error = 0x1,
        Info = 0x2,
        Debug = 0x3,
    }
}
