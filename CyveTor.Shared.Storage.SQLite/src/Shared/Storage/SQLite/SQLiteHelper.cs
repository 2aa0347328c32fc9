/*
 * Builds a "Data Source=" connection string from the absolute form of a path.
 */
using System.IO;

namespace Shared.Storage.SQLite
{
    public static class SQLiteHelper
    {
        public static string CreateConnectionString(string databasePath)
        {
            return string.Format("Data Source={0}", Path.GetFullPath(databasePath));
        }
    }
}
