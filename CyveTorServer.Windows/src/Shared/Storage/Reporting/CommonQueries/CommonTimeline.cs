namespace Shared.Storage.Reporting.CommonQueries
{
	/// <summary>
	/// TimelineKey is what ITimelineService looks up; Owner names the user.
	/// </summary>
	public class CommonTimeline
	{
		public string TimelineKey { get; set; }

		public CommonTimelineOwner Owner { get; set; }
	}
}
