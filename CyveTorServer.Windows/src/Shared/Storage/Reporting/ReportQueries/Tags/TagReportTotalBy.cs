namespace Shared.Storage.Reporting.ReportQueries.Tags
{
    /// <summary>
    /// TagReports maps Day, and any undefined value, to daily columns.
    /// </summary>
    public enum TagReportTotalBy
    {
        None,
        Day,
        Week,
        Month,
        Year
    }
}
