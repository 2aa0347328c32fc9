using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Databases
{
    public static class GlobalAppSettingsSnapshotExtensions
    {
        /// <summary>Reads "{databaseName in lower camel case}.database.connectionString", e.g. "document.database.connectionString".</summary>
        public static string GetConnectionString(this IGlobalAppSettingsSnapshot appSettingsSnapshot, string databaseName, string databaseType)
        {
            // Lowers only the first character, so "Timeline" gives "timeline". An empty name
            // throws on databaseName[0].
            var settingName = char.ToLowerInvariant(databaseName[0]) + databaseName.Substring(1);
            return appSettingsSnapshot.GetValue($"{settingName}.database.connectionString");
        }
    }
}
