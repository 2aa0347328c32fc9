using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>One step that brings a database from the previous version to Version.</summary>
    public interface ISqlDatabaseVersionUpdater
    {
        Version Version { get; }

        /// <summary>
        /// Runs inside the update transaction. Throwing leaves that transaction uncommitted,
        /// together with the earlier steps of the same run.
        /// </summary>
        Task UpdateAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken);
    }
}
