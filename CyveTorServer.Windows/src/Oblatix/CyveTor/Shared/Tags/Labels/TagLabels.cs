namespace Oblatix.CyveTor.Shared.Tags.Labels
{
    /// <summary>
    /// TagLabelFilter compares against this value with ordinal, case-sensitive equality.
    /// </summary>
    public static class TagLabels
    {
        // The label of billable activities (the activity's "billable" value).
        public const string Billable = "billable";
    }
}
