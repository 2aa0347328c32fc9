using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.Sequences
{
    /// <summary>Named counters in the Sequence table.</summary>
    public interface ISqlSequence
    {
        /// <summary>Reserves incrementBy values and returns the first; immediateCommit runs it in its own transaction.</summary>
        Task<int> GetNextValueAsync(IDatabaseQueryable queryable, string name, int incrementBy, bool immediateCommit, CancellationToken cancellationToken);
    }
}
