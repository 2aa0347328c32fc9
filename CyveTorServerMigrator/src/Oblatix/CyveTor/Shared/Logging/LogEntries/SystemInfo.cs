/*
 * Gathers a description of the running application and host machine for startup logging.
 * SystemInfo stores values fixed at construction. WindowsSystemInfo computes the Windows-specific
 * ones, the native processor architecture through kernel32 and the installed .NET Framework
 * versions from the registry, in static helpers evaluated as base-constructor arguments, then
 * derives IsWow64. Probing failures are written to ApplicationLog and replaced by Unknown or an
 * empty list, so construction continues. DotNetInfo packs an optional profile and a version into
 * one 'profile:version' string, and the file also holds Win32 helpers for the workstation domain,
 * account SIDs and time zone.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Runtime.Serialization;

using Microsoft.Win32;
using CyveTor.Server.Migrator.Infrastructure.Logging;

namespace Oblatix.CyveTor.Shared.Logging.LogEntries
{
    public class SystemInfo
    {
        /// <summary>
        /// Process-wide instance that stays null until assigned; Program assigns it at startup
        /// before writing startup info.
        /// </summary>
        public static SystemInfo Current { get; set; }

        public SystemInfo(string[] commandLineArguments, string configurationArguments, string operatingSystem, string platform, string deviceSystemName, DotNetInfo[] installedDotNetVersions, System.Version applicationVersion = null)
        {
            InstalledDotNetVersions = installedDotNetVersions;
            CommandLineArguments = commandLineArguments;
            ConfigurationArguments = configurationArguments;

            // GetEntryAssembly can return null, for example when called from unmanaged code, so
            // the executing assembly supplies the name, version and location in that case.
            var exe = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var name = exe.GetName();
            ApplicationName = name.Name;
            // An explicit version takes precedence over the assembly's own version.
            ApplicationVersion = applicationVersion ?? name.Version;
            OperatingSystem = operatingSystem;
            // Always taken from the running OS, independent of the operatingSystem argument.
            OperatingSystemVersion = System.Environment.OSVersion.Version;
            Platform = platform;
            DeviceSystemName = deviceSystemName;
            ApplicationLocation = exe.Location;
        }

        public string ApplicationName { get; }

        public System.Version ApplicationVersion { get; }

        public string ApplicationLocation { get; }

        public string[] CommandLineArguments { get; }

        public string ConfigurationArguments { get; }

        public string OperatingSystem { get; }

        public System.Version OperatingSystemVersion { get; }

        public string Platform { get; }

        public string DeviceSystemName { get; }

        public DotNetInfo[] InstalledDotNetVersions { get; }

        /// <summary>
        /// Both arrays must be non-null, since string.Join throws on null. The device line is
        /// followed by an extra blank line, and the last .NET line has no trailing newline;
        /// WindowsSystemInfo.ToString adds one before its own line.
        /// </summary>
        public override string ToString()
        {
            return new StringBuilder()
                .AppendLine($"{ApplicationName} {ApplicationVersion}")
                .AppendLine($"{ApplicationLocation}")
                .AppendLine($"Command line arguments: {string.Join(" ", CommandLineArguments)}")
                .AppendLine($"Configuration arguments: {ConfigurationArguments}")
                .AppendLine($"Device name: {DeviceSystemName}\r\n")
                .AppendLine($"Operating system: {OperatingSystem} {OperatingSystemVersion} {Platform}")
                .AppendLine("Installed .NET versions:")
                .Append($"{string.Join("\r\n", InstalledDotNetVersions.Select(v => $"  {v.Version};{v.ServicePack}"))}")
                .ToString();
        }
    }


    public class WindowsSystemInfo : SystemInfo
    {
        public static class PlatformNames
        {
            public const string X86 = "X86";
            public const string X64 = "X64";
            public const string Unknown = "Unknown";
        }

        public static class SharedWindowsFunctions
        {

            /// <summary>
            /// Values of the native wProcessorArchitecture field that GetPlatform recognises.
            /// </summary>
            internal const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
            internal const ushort PROCESSOR_ARCHITECTURE_IA64 = 6;
            internal const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
            internal const ushort PROCESSOR_ARCHITECTURE_UNKNOWN = 0xffff;

            [DllImport("kernel32.dll", SetLastError = false)]
            internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

            [DllImport("kernel32.dll", SetLastError = false)]
            public static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);

            //Struct needed for GetNativeSystemInfo & GetSystemInfo functions
            public struct SYSTEM_INFO
            {
                /// <summary>
                /// Fields must stay in the native order, because struct layout defaults to
                /// sequential and the kernel32 calls fill it by position.
                /// </summary>
                public ushort wProcessorArchitecture;
                public ushort wReserved;
                public uint dwPageSize;
                public System.IntPtr lpMinimumApplicationAddress;
                public System.IntPtr lpMaximumApplicationAddress;
                public System.UIntPtr dwActiveProcessorMask;
                public uint dwNumberOfProcessors;
                public uint dwProcessorType;
                public uint dwAllocationGranularity;
                public ushort wProcessorLevel;
                public ushort wProcessorRevision;
            }

            /// <summary>
            /// Level 100 returns a WKSTA_INFO_100 buffer that the caller must release with
            /// NetApiBufferFree.
            /// </summary>
            [DllImport("netapi32.dll", CharSet = CharSet.Auto)]
            public static extern int NetWkstaGetInfo(string server, int level, out System.IntPtr info);

            [DllImport("shell32.dll", SetLastError = true)]
            public static extern System.IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

            [DllImport("netapi32.dll")]
            public static extern int NetApiBufferFree(System.IntPtr pBuf);

            // structures
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            public class WKSTA_INFO_100
            {
                /// <summary>
                /// Sequential layout must match the native structure for Marshal.PtrToStructure to
                /// read it.
                /// </summary>
                public int wki100_platform_id;
                [MarshalAs(UnmanagedType.LPWStr)] public string wki100_computername;
                [MarshalAs(UnmanagedType.LPWStr)] public string wki100_langroup;
                public int wki100_ver_major;
                public int wki100_ver_minor;
            }

            /// <summary>
            /// Sid and ReferencedDomainName are caller-allocated; the ref sizes carry their
            /// capacities in and the required or used sizes out.
            /// </summary>
            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool LookupAccountName(
                [MarshalAs(UnmanagedType.LPTStr)] string lpSystemName,
                [MarshalAs(UnmanagedType.LPTStr)] string lpAccountName,
                [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
                ref uint cbSid,
                StringBuilder ReferencedDomainName,
                ref uint cchReferencedDomainName,
                out SID_NAME_USE peUse);

            public enum SID_NAME_USE
            {
                /// <summary>
                /// Numbering starts at 1 and the rest follow in order, so SidTypeComputer is 9.
                /// </summary>
                SidTypeUser = 1,
                SidTypeGroup,
                SidTypeDomain,
                SidTypeAlias,
                SidTypeWellKnownGroup,
                SidTypeDeletedAccount,
                SidTypeInvalid,
                SidTypeUnknown,
                SidTypeComputer,
            }

            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            private static extern int GetTimeZoneInformation(out TimeZoneInformation lpTimeZoneInformation);

            public static TimeZoneInformation GetTimeZone()
            {
                TimeZoneInformation tz;
                // The native return code is discarded; only the filled structure is returned.
                GetTimeZoneInformation(out tz);
                return tz;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct TimeZoneInformation
            {
                /// <summary>
                /// Layout must match the native structure; ByValTStr with the Unicode charset makes
                /// each name an inline buffer of 32 UTF-16 characters.
                /// </summary>
                public int bias;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                public string standardName;

                public SystemTime standardDate;

                public int standardBias;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                public string daylightName;

                public SystemTime daylightDate;

                public int daylightBias;
            }

            public struct SystemTime
            {
                /// <summary>
                /// Eight 16-bit fields in the order of the native SYSTEMTIME; reordering them
                /// breaks marshaling.
                /// </summary>
                public short year;
                public short month;
                public short dayOfWeek;
                public short day;
                public short hour;
                public short minute;
                public short second;
                public short milliseconds;
            }
        }

        public static string GetMachineNetBiosDomain()
        {
            System.IntPtr buffer;
            // A null server name queries the local machine; any nonzero status becomes a
            // Win32Exception before the buffer is read.
            int err = SharedWindowsFunctions.NetWkstaGetInfo(null, 100, out buffer);
            if (err != 0) throw new System.ComponentModel.Win32Exception(err);

            try
            {
                // The marshaler copies the strings into managed memory here, so freeing the native
                // buffer in finally leaves the returned name valid.
                var info = (SharedWindowsFunctions.WKSTA_INFO_100) Marshal.PtrToStructure(buffer, typeof(SharedWindowsFunctions.WKSTA_INFO_100));
                return info.wki100_langroup;
            }
            finally
            {
                SharedWindowsFunctions.NetApiBufferFree(buffer);
            }
        }

        public static SecurityIdentifier GetAccountSid(string accountName)
        {
            // Both buffers start at 1024; if the lookup needs more, the call fails and the
            // Win32Exception carries the error code. On success, SecurityIdentifier reads from
            // offset 0 of the filled buffer.
            uint cbSid = 1024;
            uint domainLength = 1024;
            var sid = new byte[cbSid];
            StringBuilder referencedDomainName = new StringBuilder((int) domainLength);

            if (SharedWindowsFunctions.LookupAccountName(null, accountName, sid, ref cbSid, referencedDomainName,
                ref domainLength, out SharedWindowsFunctions.SID_NAME_USE temp))
                return new SecurityIdentifier(sid, 0);

            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }

        public static string GetPlatform()
        {
            try {
                SharedWindowsFunctions.SYSTEM_INFO systemInfo = new SharedWindowsFunctions.SYSTEM_INFO();
                // On version 5.1 and later GetNativeSystemInfo is used, so a 32-bit process on
                // 64-bit Windows still sees the native architecture. For example, 6.1 and 5.1 take
                // this branch and 5.0 falls back to GetSystemInfo.
                if (System.Environment.OSVersion.Version.Major > 5 || System.Environment.OSVersion.Version.Major == 5 && System.Environment.OSVersion.Version.Minor >= 1)
                {
                    SharedWindowsFunctions.GetNativeSystemInfo(ref systemInfo);
                }
                else
                {
                    SharedWindowsFunctions.GetSystemInfo(ref systemInfo);
                }
                switch (systemInfo.wProcessorArchitecture)
                {
                    case SharedWindowsFunctions.PROCESSOR_ARCHITECTURE_INTEL:
                        return PlatformNames.X86;
                    case SharedWindowsFunctions.PROCESSOR_ARCHITECTURE_AMD64:
                        return PlatformNames.X64;
                    // IA64 is also reported as X64, so IsWow64 is true for a 32-bit process there
                    // too.
                    case SharedWindowsFunctions.PROCESSOR_ARCHITECTURE_IA64:
                        return PlatformNames.X64;
                    default:
                        return PlatformNames.Unknown;
                }
            }
            catch (System.Exception ex)
            {
                // Any failure, such as the native library being unavailable, is logged and Unknown
                // is returned so construction can continue.
                ApplicationLog.WriteError(ex);
            }
            return PlatformNames.Unknown;
        }


        private static DotNetInfo[] GetInstalledDotNetVersions()
        {
            try {
                var dotNetVersions = new List<DotNetInfo>();
                // A missing NDP key yields an empty array rather than an error.
                using var ndpKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\NET Framework Setup\NDP");

                if (ndpKey != null) {
                    // Each version subkey is checked directly and through its Client and Full
                    // children, so one subkey can add up to three entries. For example, a subkey
                    // whose Full child has Version '4.8.1' adds 'Full:4.8.1'.
                    foreach (string versionKeyName in ndpKey.GetSubKeyNames()) {
                        using RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);
                        AddDotNetInfo(versionKey, null, dotNetVersions);
                        AddDotNetInfo(versionKey, "Client", dotNetVersions);
                        AddDotNetInfo(versionKey, "Full", dotNetVersions);
                    }
                }
                return dotNetVersions.ToArray();
            }
            catch (System.Exception ex)
            {
                // Any registry failure discards the entries gathered so far and returns an empty
                // array.
                ApplicationLog.WriteError(ex);
                return new DotNetInfo[0];
            }
        }

        private static void AddDotNetInfo(RegistryKey key, string subKeyName, ICollection<DotNetInfo> dotNetVersions)
        {
            // With no subkey name, the passed key is read directly and nothing is opened, so
            // disposing null here leaves the caller's key open; the caller owns it.
            using var subKey = string.IsNullOrEmpty(subKeyName) ? null : key.OpenSubKey(subKeyName);
            var versionKey = string.IsNullOrEmpty(subKeyName) ? key : subKey;
            var version = versionKey?.GetValue("Version") as string;
            // Keys without a string Version value are skipped.
            if (version == null)
            {
                return;
            }
            // SP is used only when stored as an integer; a missing value or any other type gives
            // 0.
            var servicePack = versionKey.GetValue("SP");
            dotNetVersions.Add(new DotNetInfo(GetDotNetVersionString(version, subKeyName), servicePack as int? ?? 0));
        }

        /// <summary>
        /// Prefixes the profile, so 'Client' and '4.0.1' give 'Client:4.0.1'; a null or empty
        /// profile leaves the version bare.
        /// </summary>
        private static string GetDotNetVersionString(string version, string subKeyName)
        {
            if (!string.IsNullOrEmpty(subKeyName))
            {
                return $"{subKeyName}:{version}";
            }
            else
            {
                return version;
            }
        }

        /// <summary>
        /// GetPlatform and GetInstalledDotNetVersions run before the base constructor, so Platform
        /// is already set when IsWow64 is computed.
        /// </summary>
        public WindowsSystemInfo(string[] commandLineArguments, string configurationArguments, System.Version applicationVersion = null)
            : base(commandLineArguments, configurationArguments, "Windows", GetPlatform(), System.Environment.MachineName, GetInstalledDotNetVersions(), applicationVersion)
        {
            // True only for a 32-bit process (pointer size 4) on a machine whose native
            // architecture maps to X64; a 64-bit process on the same machine gives false.
            IsWow64 = Platform == PlatformNames.X64 && System.IntPtr.Size == 4;
        }

        public bool IsWow64 { get; }

        public override string ToString()
        {
            return new StringBuilder()
                .AppendFormat("{0}\r\n", base.ToString())
                .AppendFormat("IsWow64: {0}", IsWow64)
                .ToString();
        }
    }

    /// <summary>
    /// Version holds either 'profile:version' or a bare version, as built by
    /// GetDotNetVersionString.
    /// </summary>
    public struct DotNetInfo
    {
        public string Version { get; private set; }
        public int ServicePack { get; private set; }

        /// <summary>
        /// Chaining to this() assigns every field before the auto-properties are set, as older
        /// struct definite-assignment rules require.
        /// </summary>
        public DotNetInfo(string version, int servicePack)
            : this()
        {
            Version = version;
            ServicePack = servicePack;
        }

        public System.Version GetVersionOnly()
        {
            // Takes the text after the first colon, so 'Full:4.8' gives 4.8 and '3.5' stays 3.5;
            // System.Version throws unless the text has two to four numeric parts.
            return new System.Version(Version.IndexOf(':') == -1 ? Version : Version.Split(':') [1]);
        }

        public string GetProfile()
        {
            // 'Client:4.0' gives 'Client', and a version without a colon gives null.
            return Version.IndexOf(':') != -1 ? Version.Split(':')[0] : null;
        }
    }

    /// <summary>
    /// DataContractSerializer writes only members marked DataMember, which here are both
    /// properties.
    /// </summary>
    [DataContract]
    public class StopLogEntry
    {
        public StopLogEntry(string application, string version)
        {
            Application = application;
            Version = version;
        }

        [DataMember]
        public string Application { get; set; }

        [DataMember]
        public string Version { get; set; }
    }
}
