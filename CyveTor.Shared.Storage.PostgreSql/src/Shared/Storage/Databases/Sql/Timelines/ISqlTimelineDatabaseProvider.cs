namespace Shared.Storage.Databases.Sql.Timelines
{
    /// <summary>The SQL of the change log tables in one database's dialect.</summary>
    public interface ISqlTimelineDatabaseProvider
    {
        string ConnectionString { get; }

        /// <summary>LastSequence, ContentId of the change rows with LastSequence between @FromLastSequence and @ToLastSequence.</summary>
        string GetChangeRowsSql(string changeLogKey);

        /// <summary>The Content of the content row @ContentId.</summary>
        string GetContentSql(string changeLogKey);
    }
}
