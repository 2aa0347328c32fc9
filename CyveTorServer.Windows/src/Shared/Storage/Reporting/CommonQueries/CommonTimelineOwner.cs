namespace Shared.Storage.Reporting.CommonQueries
{
	public class CommonTimelineOwner
	{
		/// <summary>
		/// TagReports expects exactly one user with this id.
		/// </summary>
		public int UserId { get; set; }
	}
}
