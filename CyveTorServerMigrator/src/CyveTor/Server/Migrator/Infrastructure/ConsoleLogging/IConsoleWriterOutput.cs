/*
 * Sink that receives each console entry with its type and line ending.
 */
namespace CyveTor.Server.Migrator.Infrastructure.ConsoleLogging
{
    public interface IConsoleWriterOutput
    {
        void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
    }
}
