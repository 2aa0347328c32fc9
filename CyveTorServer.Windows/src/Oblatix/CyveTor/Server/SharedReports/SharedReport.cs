namespace Oblatix.CyveTor.Server.SharedReports
{
    // The "SharedReport" document (Id = the report's hash).
    public class SharedReport
    {
        public string Name { get; set; }

        /// <summary>
        /// Members missing from the stored content stay null, or 0 (all activities) for the filter.
        /// </summary>
        public string[] TagCombinations { get; set; }

        // 0 all activities, 1 only billable ones, 2 only non-billable ones (TagLabelFilterType).
        public int BillableFilterType { get; set; }
    }
}
