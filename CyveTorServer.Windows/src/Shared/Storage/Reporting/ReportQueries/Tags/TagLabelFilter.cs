using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.TimeSheet;

namespace Shared.Storage.Reporting.ReportQueries.Tags
{
    public enum TagLabelFilterType
    {
        // All activities.
        None = 0,
        // Only the activities with the label.
        Include = 1,
        // Only the activities without the label.
        Exclude = 2
    }

    public class TagLabelFilter
    {
        public string Label { get; }

        public TagLabelFilterType FilterType { get; }

        public TagLabelFilter(string label, TagLabelFilterType filterType)
        {
            Label = label;
            FilterType = filterType;
        }

        public bool IsSatisfiedBy(TimeSheetActivity activity)
        {
            // Only the billable label is recognised. Any other label never matches, so Include
            // returns no activities and Exclude returns all.
            bool hasLabel = Label == TagLabels.Billable && activity.IsBillable;
            switch (FilterType)
            {
                case TagLabelFilterType.Include:
                    return hasLabel;
                case TagLabelFilterType.Exclude:
                    return !hasLabel;
                // None, and any undefined value, let every activity through.
                default:
                    return true;
            }
        }
    }
}
