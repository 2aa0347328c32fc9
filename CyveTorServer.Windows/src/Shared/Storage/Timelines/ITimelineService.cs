using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines
{
    public interface ITimelineService
    {
        /// <summary>
        /// Reads one timeline by its key.
        /// </summary>
        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
    }
}
