/*
 * Choices for how a console entry's line is ended.
 */
namespace CyveTor.Server.Migrator.Infrastructure.ConsoleLogging
{
    public enum ConsoleLineEnding
    {
        End = 0,
        Continue = 1,
        PreferContinue = 2,
    }
}
