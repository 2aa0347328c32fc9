namespace Shared.Storage.DocumentDb.Sql
{
    /// <summary>The SQL of the Document table in one database's dialect.</summary>
    public interface ISqlDocumentDatabaseProvider
    {
        string QuerySql(DocumentQuery query);

        string CountSql(DocumentQuery query);

        string CreateDocumentSql();

        string UpdateDocumentSql(bool key, bool timestamp);

        string DeleteDocumentSql(DocumentQuery query);
    }
}
