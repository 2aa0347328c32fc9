namespace Shared.Storage.Reporting.ReportQueries.Tags
{
    /// <summary>
    /// With TotalBy None, Columns holds only the From day, and each row has one value.
    /// </summary>
    public class TagReportResult
    {
        // The start of each column (DateTime values).
        public object[] Columns { get; set; }

        // One row per timeline of the report query, one value (seconds) per column.
        public double[][] TotalSeconds { get; set; }
    }
}
