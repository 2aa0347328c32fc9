/*
 * Severity of a validation message; Error is the zero default value.
 */
namespace CyveTor.Server.Migrator.MigrationValidation
{
    public enum ValidationMessageType
    {
        Error,
        Warning,
    }
}
