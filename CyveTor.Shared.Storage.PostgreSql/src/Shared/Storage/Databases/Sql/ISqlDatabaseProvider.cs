using System;

namespace Shared.Storage.Databases.Sql
{
    public interface ISqlDatabaseProvider
    {
        /// <summary>
        /// DocumentDatabase and SqlTimelineDatabase call this once per operation.
        /// </summary>
        ISqlDatabase GetDatabase(string connectionString);

        /// <summary>The kind of a database error, null when it is none of SqlDatabaseExceptionType.</summary>
        SqlDatabaseExceptionType? GetExceptionType(Exception ex);
    }
}
