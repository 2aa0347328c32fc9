/*
 * Builds an MsSqlDatabaseUpdateProvider for each connection string it is given, and every provider
 * built shares the one MsSqlDatabaseProvider passed in; Create is virtual, so a subclass can
 * return something else.
 */
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.MsSql.DatabaseInitialization
{
    public class MsSqlDatabaseUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory
    {
        private readonly MsSqlDatabaseProvider _databaseProvider;


        public MsSqlDatabaseUpdateProviderFactory(MsSqlDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }


        public virtual IDatabaseUpdaterProvider Create(string connectionString)
        {
            return new MsSqlDatabaseUpdateProvider(_databaseProvider, connectionString);
        }
    }
}
