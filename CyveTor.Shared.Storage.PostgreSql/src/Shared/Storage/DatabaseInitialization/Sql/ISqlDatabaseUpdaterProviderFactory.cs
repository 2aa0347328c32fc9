namespace Shared.Storage.DatabaseInitialization.Sql
{
    public interface ISqlDatabaseUpdaterProviderFactory
    {
        /// <summary>
        /// Called when the SqlDatabaseUpdater is resolved. It is a single instance, so this happens
        /// once per container.
        /// </summary>
        IDatabaseUpdaterProvider Create(string connectionString);
    }
}
