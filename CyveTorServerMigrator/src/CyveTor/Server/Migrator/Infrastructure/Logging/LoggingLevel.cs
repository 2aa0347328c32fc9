/*
 * Logging levels numbered like LogEntryType, from Error 1 to Debug 3.
 */
namespace CyveTor.Server.Migrator.Infrastructure.Logging
{
    public enum LoggingLevel
    {
        Error = 0x01,
        Info = 0x02,
        Debug = 0x03,
    }
}
