using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Shared.TimeSheet
{
    public class TagNode
    {
        private readonly List<TimeSheetActivity> _activities = new List<TimeSheetActivity>();

        // The node's value in each of the time sheet's grouping columns (the tag combination for ColumnType.Tags).
        public string[] Values { get; }

        public bool IsTotalsNode { get; }

        // Seconds per time sheet column.
        public double[] PartialTotals { get; }

        /// <summary>
        /// Set by TimeSheetTreeBuilder.UpdateRoundedTotals; it holds zeros until then.
        /// </summary>
        public double[] RoundedPartialTotals { get; internal set; }

        public TagNode(string[] values, bool isTotalsNode, int columnsCount)
        {
            Values = values;
            IsTotalsNode = isTotalsNode;
            PartialTotals = new double[columnsCount];
            RoundedPartialTotals = new double[columnsCount];
        }

        /// <summary>
        /// columnSeconds must have at least PartialTotals.Length entries.
        /// </summary>
        internal void Add(TimeSheetActivity activity, double[] columnSeconds)
        {
            _activities.Add(activity);
            for (int i = 0; i < PartialTotals.Length; i++)
            {
                PartialTotals[i] += columnSeconds[i];
            }
        }

        // The notes of the node's activities that start from 'from' until 'to' (no end when null), in time order, or null.
        public string GetCommentsInRange(DateTimeOffset from, DateTimeOffset? to)
        {
            // The range includes 'from' and excludes 'to', and StartTime is compared as UTC. A
            // note shared by several activities appears once, at its earliest place.
            var notes = _activities
                .Where(a => !string.IsNullOrEmpty(a.Notes) && a.StartTime >= from.UtcDateTime && (to == null || a.StartTime < to.Value.UtcDateTime))
                .OrderBy(a => a.StartTime)
                .Select(a => a.Notes)
                .Distinct()
                .ToArray();

            // For example, notes "a" and "b" give "a; b".
            return notes.Length == 0 ? null : string.Join("; ", notes);
        }

        public static string GetDisplayName(TagNode node)
        {
            // When there are several grouping columns, their values are joined by " / ".
            return node.IsTotalsNode ? "Total" : string.Join(" / ", node.Values);
        }
    }
}
