using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines;

namespace Shared.Storage.Reporting.CommonQueries
{
	public class CommonReportingQueries
	{
		private readonly ITimelineDatabase _timelineDatabase;

		public CommonReportingQueries(ITimelineDatabase timelineDatabase)
		{
			_timelineDatabase = timelineDatabase;
		}

		/// <summary>The published timelines (the Timeline documents) with their owners.</summary>
		public async Task<CommonTimeline[]> GetAllTimelinesAsync(CancellationToken cancellationToken)
		{
			var timelines = await _timelineDatabase.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
			// Owner must be an integer in invariant form, e.g. "42". Any other text throws and
			// fails the whole call.
			return timelines.Select(t => new CommonTimeline
			{
				TimelineKey = t.Key,
				Owner = new CommonTimelineOwner { UserId = int.Parse(t.Owner, CultureInfo.InvariantCulture) }
			}).ToArray();
		}
	}
}
