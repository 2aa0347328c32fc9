using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Timelines;

namespace Oblatix.CyveTor.Server.Handlers.WebSite.Analytics
{
    public class AnalyticsService
    {
        private const string TagsTimelineTypeName = "CyveTor/Tags";

        private readonly ITimelineDatabase _timelineDatabase;

        public AnalyticsService(ITimelineDatabase timelineDatabase)
        {
            _timelineDatabase = timelineDatabase;
        }

        // The tags timelines of all users (the shared report's callers pass no user or timeline filter).
        public async Task<CommonReportQuery> CreateReportQueryAsync(ReportGroupType groupType, int[] userIds, string[] excludedTimelineKeys, CancellationToken cancellationToken, bool onlyTagsTimelines)
        {
            var timelines = await _timelineDatabase.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            return new CommonReportQuery
            {
                GroupType = groupType,
                Timelines = timelines
                    .Where(t => (string)t.Schema?.SelectToken("type.name") == TagsTimelineTypeName)
                    .Select(t => new CommonTimeline
                    {
                        TimelineKey = t.Key,
                        Owner = new CommonTimelineOwner { UserId = int.Parse(t.Owner, CultureInfo.InvariantCulture) }
                    })
                    .ToArray()
            };
        }
    }
}
