/*
 * Flattens a SystemInfo into a log record of strings and arrays: version objects become strings,
 * and each DotNetInfo becomes a DotNetStartInfo with the same version text and service pack.
 */
using System.Linq;

namespace Oblatix.CyveTor.Shared.Logging.LogEntries
{
    public class StartLogEntry
    {
        /// <summary>
        /// The SystemInfo, its two version properties and its .NET list must be non-null, since
        /// they are dereferenced directly.
        /// </summary>
        public StartLogEntry(SystemInfo systemInfo)
        {
            ApplicationName = systemInfo.ApplicationName;
            ApplicationVersion = systemInfo.ApplicationVersion.ToString();
            ApplicationLocation = systemInfo.ApplicationLocation;
            ConfigurationArguments = systemInfo.ConfigurationArguments;
            CommandLineArguments = systemInfo.CommandLineArguments;
            OperatingSystemVersion = systemInfo.OperatingSystemVersion.ToString();
            Platform = systemInfo.Platform;
            InstalledDotNetVersions =
                systemInfo.InstalledDotNetVersions.Select(x => new DotNetStartInfo()
                {
                    Version = x.Version,
                    ServicePack = x.ServicePack
                }).ToArray();
        }

        /// <summary>
        /// Leaves every property null, for callers that fill them in afterwards.
        /// </summary>
        public StartLogEntry()
        {
        }

        public string ApplicationName { get; set; }

        public string ApplicationVersion { get; set; }

        public string ApplicationLocation { get; set; }

        public string ConfigurationArguments { get; set; }

        public string[] CommandLineArguments { get; set; }

        public string OperatingSystemVersion { get; set; }

        public string Platform { get; set; }

        public DotNetStartInfo[] InstalledDotNetVersions { get; set; }
    }
}
