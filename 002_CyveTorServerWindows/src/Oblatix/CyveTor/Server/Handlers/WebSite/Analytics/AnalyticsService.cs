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

        // The timelines of the users with userIds (all users when null), without the timelines with the keys in
        // excludedTimelineKeys (none when null); only the tags timelines when onlyTagsTimelines.
        public async Task<CommonReportQuery> CreateReportQueryAsync(ReportGroupType groupType, int[] userIds, string[] excludedTimelineKeys, CancellationToken cancellationToken, bool onlyTagsTimelines)
        {
            var timelines = await _timelineDatabase.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            return new CommonReportQuery
            {
                GroupType = groupType,
                Timelines = timelines
                    .Where(t => !onlyTagsTimelines || (string)t.Schema?.SelectToken("type.name") == TagsTimelineTypeName)
                    .Select(t => new CommonTimeline
                    {
                        TimelineKey = t.Key,
                        Owner = new CommonTimelineOwner { UserId = int.Parse(t.Owner, CultureInfo.InvariantCulture) }
                    })
                    .Where(t => userIds == null || userIds.Contains(t.Owner.UserId))
                    .Where(t => excludedTimelineKeys == null || !excludedTimelineKeys.Contains(t.TimelineKey))
                    .ToArray()
            };
        }
    }
}
