using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.PostgreSql.DatabaseInitialization
{
    /// <summary>
    /// Creates a new update provider for each connection string. Nothing is cached between calls.
    /// </summary>
    public class PostgreSqlDatabaseUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory
    {
        private readonly PostgreSqlDatabaseProvider _databaseProvider;

        public PostgreSqlDatabaseUpdateProviderFactory(PostgreSqlDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// Virtual, so a subclass can return a different provider.
        /// </summary>
        public virtual IDatabaseUpdaterProvider Create(string connectionString)
        {
            return new PostgreSqlDatabaseUpdateProvider(_databaseProvider, connectionString);
        }
    }
}
