/*
 * Outcome of a migration run; Failed is the zero default value.
 */
namespace CyveTor.Server.Migrator.Migration
{
    public enum MigratorResult
    {
        Failed = 0,
        Success = 1,
        CompletedWithErrors = 2,
    }
}
