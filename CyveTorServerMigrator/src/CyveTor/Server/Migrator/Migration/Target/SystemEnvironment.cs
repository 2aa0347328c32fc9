/*
 * Converts a legacy environment record held in an ExpandoObject into a string dictionary with
 * fixed keys, and gives typed access to its entries. CreateFromLegacy reads each legacy field and
 * skips the null or empty ones. It joins name and version pairs into one value separated by
 * semicolons, and the property getters later split those values apart again. Setters go through
 * Set, so assigning null removes the key instead of storing null.
 */
using CyveTor.Server.Migrator.Infrastructure;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace CyveTor.Server.Migrator.Migration.Target
{
    public class SystemEnvironment : Dictionary<string, string>
    {
        public static SystemEnvironment CreateFromLegacy(ExpandoObject legacySystemEnvironment)
        {
            // retrieve individual portions of the string
            string applicationName = legacySystemEnvironment.GetValueOrDefault("applicationName")?.ToString();
            string applicationVersion = legacySystemEnvironment.GetValueOrDefault("applicationVersion")?.ToString();
            string databaseIdentifier = legacySystemEnvironment.GetValueOrDefault("databaseId")?.ToString();
            string deviceName = legacySystemEnvironment.GetValueOrDefault("deviceName")?.ToString();
            string deviceSystemName = legacySystemEnvironment.GetValueOrDefault("deviceSystemName")?.ToString();
            string operatingSystemName = legacySystemEnvironment.GetValueOrDefault("operatingSystem")?.ToString();
            string operatingSystemVersion = legacySystemEnvironment.GetValueOrDefault("operatingSystemVersion")?.ToString();
            string dotNetVersion = legacySystemEnvironment.GetValueOrDefault("dotNetVersion")?.ToString();
            string deviceAddress = legacySystemEnvironment.GetValueOrDefault("deviceAddress")?.ToString();

            SystemEnvironment newEnvironment = new SystemEnvironment();
            // Only non-empty values are stored, so a missing legacy field leaves its key absent
            // rather than present with null or empty text.
            if (!string.IsNullOrEmpty(deviceAddress))
            {
                newEnvironment.DeviceAddress = deviceAddress;
            }

            if (!string.IsNullOrEmpty(deviceSystemName))
            {
                newEnvironment.DeviceSystemName = deviceSystemName;
            }

            if (!string.IsNullOrEmpty(deviceName))
            {
                newEnvironment.DeviceName = deviceName;
            }

            if (!string.IsNullOrEmpty(operatingSystemName))
            {
                // A missing version appends null, which concatenation treats as empty: name "Win"
                // with version "10" gives "Win;10", and without a version the value is just "Win".
                // Add cannot collide here because the instance is new and every key this method
                // writes is distinct.
                newEnvironment.Add("operatingSystem", operatingSystemName + (string.IsNullOrEmpty(operatingSystemVersion) ? null : $";{operatingSystemVersion}"));
            }

            if (!string.IsNullOrEmpty(dotNetVersion))
            {
                newEnvironment.Add("dotNet", ReformatLegacyDotNetVersion(dotNetVersion));
            }

            // The version is kept only inside the combined "application" entry; the
            // ApplicationVersion getter recovers it by splitting on the semicolon.
            if (!string.IsNullOrEmpty(applicationName))
            {
                newEnvironment.Add("application", applicationName + (string.IsNullOrEmpty(applicationVersion) ? null : $";{applicationVersion}"));
            }

            if (!string.IsNullOrEmpty(databaseIdentifier))
            {
                // The legacy databaseId field is stored under the environmentId key.
                newEnvironment.EnvironmentId = databaseIdentifier;
            }

            return newEnvironment;
        }

        /// <summary>
        /// Rewrites the legacy "identifier:version,servicepack" form into semicolon-separated
        /// parts, each separator being optional.
        /// </summary>
        private static string ReformatLegacyDotNetVersion(string dotNetVersion)
        {
            // split into framework identifier and version
            int separatorIndex = dotNetVersion.IndexOf(':');
            // Without a colon the identifier is empty, so the result starts with a semicolon, for
            // example "4.0" becomes ";4.0".
            string dotNetFrameworkIdentifier = separatorIndex == -1 ? string.Empty : dotNetVersion.Substring(0, separatorIndex);
            dotNetVersion = separatorIndex == -1 ? dotNetVersion : dotNetVersion.Substring(separatorIndex + 1);

            // split version into version and service pack / update
            separatorIndex = dotNetVersion.IndexOf(',');
            string dotNetVersionPart = separatorIndex == -1 ? dotNetVersion : dotNetVersion.Substring(0, separatorIndex);
            string dotNetServicePackPart = separatorIndex == -1 ? string.Empty : dotNetVersion.Substring(separatorIndex + 1);
            // Traced: "Fw:4.0,SP1" splits into "Fw", "4.0" and "SP1" and gives "Fw;4.0;SP1";
            // "Fw:4.0" gives "Fw;4.0", because an empty service pack part appends nothing.
            return $"{dotNetFrameworkIdentifier};{dotNetVersionPart}" + ((dotNetServicePackPart == string.Empty) ? null : $";{dotNetServicePackPart}");
        }

        /// <summary>
        /// Removing on null keeps the invariant that the dictionary never holds null values, so a
        /// getter returning null always means the key is absent.
        /// </summary>
        private void Set(string key, string value)
        {
            if (value == null)
            {
                Remove(key);
                return;
            }
            this[key] = value;
        }

        public string DeviceAddress
        {
            get { return this.GetValueOrDefault("deviceAddress"); }
            set { Set("deviceAddress", value); }
        }

        public string DeviceSystemName
        {
            get { return this.GetValueOrDefault("deviceSystemName"); }
            set { Set("deviceSystemName", value); }
        }

        public string DeviceName
        {
            get { return this.GetValueOrDefault("deviceName"); }
            set { Set("deviceName", value); }
        }

        public string Application
        {
            get { return this.GetValueOrDefault("application"); }
            set { Set("application", value); }
        }

        public string ApplicationVersion
        {
            get
            {
                var application = this.GetValueOrDefault("application");
                if (application == null)
                {
                    return null;
                }
                // Value "App;1.2" yields "1.2"; a value with no semicolon yields null. Only the
                // second segment is returned, so "App;1.2;x" still gives "1.2".
                var parts = application.Split(';');
                return parts.Skip(1).FirstOrDefault();
            }
        }

        public string OperatingSystem
        {
            get
            {
                var operatingSystem = this.GetValueOrDefault("operatingSystem");
                if (operatingSystem == null)
                {
                    return null;
                }
                // Returns only the name before the first semicolon, dropping the version that
                // CreateFromLegacy appended, so "Win;10" gives "Win".
                return operatingSystem.Split(';').FirstOrDefault();
            }
        }

        public string EnvironmentId
        {
            get { return this.GetValueOrDefault("environmentId"); }
            set { Set("environmentId", value); }
        }

        public const string OsWindows = "Windows";
    }
}
