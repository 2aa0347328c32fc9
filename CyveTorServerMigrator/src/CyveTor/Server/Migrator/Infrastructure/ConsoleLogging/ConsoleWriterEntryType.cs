/*
 * Kinds of console entry, from Info at zero up to Serializable at four.
 */
namespace CyveTor.Server.Migrator.Infrastructure.ConsoleLogging
{
    public enum ConsoleWriterEntryType
    {
        Info = 0x00,
        Warning = 0x01,
        Success = 0x02,
        Error = 0x03,
        Serializable = 0x04,
    }
}
