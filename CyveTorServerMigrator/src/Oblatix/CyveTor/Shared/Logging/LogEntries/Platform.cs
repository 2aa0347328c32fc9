/*
 * Fixed platform strings: X86, X64 or Unknown.
 */
namespace Oblatix.CyveTor.Shared.Logging.LogEntries
{
    public static class Platform
    {
        public const string X86 = "X86";
        public const string X64 = "X64";
        public const string Unknown = "Unknown";
    }
}
