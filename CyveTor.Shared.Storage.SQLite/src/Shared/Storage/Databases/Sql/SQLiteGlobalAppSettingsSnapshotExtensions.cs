/*
 * Returns the configured SQLite connection string for a named database, or builds one from a file
 * path under the data directory when no connection string is set.
 */
using System.IO;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Databases.Sql;
using Shared.Storage.SQLite;

namespace Shared.Storage.Databases.Sql
{
    public static class SQLiteGlobalAppSettingsSnapshotExtensions
    {
        public static string GetSQLiteConnectionString(this IGlobalAppSettingsSnapshot appSettingsSnapshot, string databaseName, string databaseType, string defaultDatabaseFileName = "CyveTorCore.db")
        {
            string connectionString = appSettingsSnapshot.GetConnectionString(databaseName, databaseType);
            if (connectionString == null)
            {
                // The "name" setting, or the default file name if that is missing, is joined to
                // DataDir. For example, data dir "data" with no name gives "data/CyveTorCore.db".
                string databasePath = appSettingsSnapshot.GetDatabaseSetting(databaseName, databaseType, "name") ?? defaultDatabaseFileName;
                connectionString = SQLiteHelper.CreateConnectionString(Path.Combine(appSettingsSnapshot.DataDir(), databasePath));
            }

            return connectionString;
        }
    }
}
