namespace Shared.Storage.DocumentDb.Sql
{
    public interface ISqlDocumentDatabaseConnectionStringProvider
    {
        string ConnectionString { get; }
    }
}
