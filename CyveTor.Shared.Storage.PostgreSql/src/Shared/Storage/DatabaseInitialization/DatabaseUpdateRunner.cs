using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.DatabaseInitialization
{
    /// <summary>Brings each registered database to its latest version, in the order of registration.</summary>
    public class DatabaseUpdateRunner
    {
        private readonly IEnumerable<SqlDatabaseUpdater> _updaters;

        public DatabaseUpdateRunner(IEnumerable<SqlDatabaseUpdater> updaters)
        {
            _updaters = updaters;
        }

        public async Task UpdateAllAsync(CancellationToken cancellationToken)
        {
            // Runs one database at a time, so each finishes before the next starts. A failure
            // stops the remaining databases.
            foreach (var updater in _updaters)
                await updater.UpdateAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
