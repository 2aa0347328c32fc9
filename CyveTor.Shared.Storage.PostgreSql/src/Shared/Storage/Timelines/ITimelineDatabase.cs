using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Read access to timelines and their change logs, registered as a singleton for PostgreSql.
    /// </summary>
    public interface ITimelineDatabase
    {
        /// <summary>The timeline, null when there is none.</summary>
        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

        /// <summary>
        /// Every timeline, each read the same way as GetTimelineAsync.
        /// </summary>
        Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

        /// <summary>The changes of the change log with a Sequence from fromSequence on, in Sequence order.</summary>
        Task<TimelineChange[]> GetChangesAsync(string changeLogKey, int fromSequence, CancellationToken cancellationToken);
    }
}
