using System;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.Tags
{
    // The seconds of the activities whose tags begin with TagCombination (ignoring case), per column.
    public class GetTagsQuery
    {
        /// <summary>
        /// Both days are included: To counts until the end of its day.
        /// </summary>
        public Date From { get; }

        public Date To { get; }

        // null: the server settings' first day of the week and shift of the day start.
        public DayOfWeek? FirstDayOfWeek { get; }

        public int? ShiftDayStart { get; }

        /// <summary>
        /// This is a prefix of the joined tags, ignoring case: "dev" matches "dev, ops" and
        /// "devops".
        /// </summary>
        public string TagCombination { get; }

        public TagReportTotalBy TotalBy { get; }

        /// <summary>
        /// Must not be null, because TagReports calls it for every activity.
        /// </summary>
        public TagLabelFilter LabelFilter { get; }

        /// <summary>
        /// Its Timelines give the report's rows and their order.
        /// </summary>
        public CommonReportQuery ReportQuery { get; }

        public GetTagsQuery(Date from, Date to, DayOfWeek? firstDayOfWeek, int? shiftDayStart, string tagCombination, TagReportTotalBy totalBy,
            TagLabelFilter labelFilter, CommonReportQuery reportQuery)
        {
            From = from;
            To = to;
            FirstDayOfWeek = firstDayOfWeek;
            ShiftDayStart = shiftDayStart;
            TagCombination = tagCombination;
            TotalBy = totalBy;
            LabelFilter = labelFilter;
            ReportQuery = reportQuery;
        }
    }
}
