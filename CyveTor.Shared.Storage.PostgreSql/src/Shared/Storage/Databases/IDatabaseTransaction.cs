using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases
{
    public interface IDatabaseTransaction : IDatabaseQueryable, IDisposable
    {
        /// <summary>
        /// Without Commit, disposing the transaction rolls it back.
        /// </summary>
        void Commit();

        Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken);
    }
}
