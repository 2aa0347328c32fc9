using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Timelines
{
    /// <summary>The documents of the Timeline database (Timeline, TimelineEnvironment, ChangeLog, ...).</summary>
    public class TimelineDocumentDatabase : DocumentDatabase
    {
        /// <summary>
        /// Adds nothing to DocumentDatabase; the separate type gets its own singleton registration.
        /// </summary>
        public TimelineDocumentDatabase(ISqlDatabaseProvider databaseProvider, SqlDocumentDatabase sqlDocumentDatabase, string connectionString)
            : base(databaseProvider, sqlDocumentDatabase, connectionString)
        {
        }
    }
}
