using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseInitialization
{
    public interface IDatabaseUpdaterProvider
    {
        /// <summary>The database for messages, e.g. "host, database".</summary>
        string DatabaseName { get; }

        /// <summary>
        /// SqlDatabaseUpdater runs all its steps in the returned transaction and commits only when
        /// every step succeeds.
        /// </summary>
        Task<IDatabaseTransaction> StartUpdateAsync(CancellationToken cancellationToken);
    }
}
