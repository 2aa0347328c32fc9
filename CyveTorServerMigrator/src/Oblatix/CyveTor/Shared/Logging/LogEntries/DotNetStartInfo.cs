/*
 * Plain settable copy of one .NET version string and its service pack number.
 */
namespace Oblatix.CyveTor.Shared.Logging.LogEntries
{
    public class DotNetStartInfo
    {
        public string Version { get; set; }

        public int ServicePack { get; set; }
    }
}
