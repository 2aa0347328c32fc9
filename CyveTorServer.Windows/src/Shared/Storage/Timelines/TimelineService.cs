using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines
{
    public class TimelineService : ITimelineService
    {
        private readonly ITimelineDatabase _timelineDatabase;

        public TimelineService(ITimelineDatabase timelineDatabase)
        {
            _timelineDatabase = timelineDatabase;
        }

        /// <summary>
        /// Passes the call straight to the timeline database, with no caching or checks here.
        /// </summary>
        public Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return _timelineDatabase.GetTimelineAsync(timelineKey, cancellationToken);
        }
    }
}
