namespace Shared.Storage.Reporting.CommonQueries
{
    // What a report reads: its timelines, grouped by GroupType.
    public class CommonReportQuery
    {
        public ReportGroupType GroupType { get; set; }

        /// <summary>
        /// TagReports returns one row per timeline, in this order.
        /// </summary>
        public CommonTimeline[] Timelines { get; set; }
    }
}
