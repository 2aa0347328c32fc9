using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Shared.TimeSheet
{
    // Sums the activities of a time sheet per column (TotalsColumnGenerator) and per node: one node for each
    // combination of the activities' values in the grouping columns, plus a totals node.
    public class TimeSheetTreeBuilder
    {
        private readonly ColumnOption[] _columns;
        private readonly bool _addTotalsNode;
        private readonly TotalsColumnGenerator _totalsColumnGenerator;
        /// <summary>
        /// Keys ignore case, so values differing only in case share one node, which keeps the first
        /// activity's values.
        /// </summary>
        private readonly Dictionary<string, TagNode> _nodes = new Dictionary<string, TagNode>(StringComparer.OrdinalIgnoreCase);
        private readonly TagNode _totalsNode;

        public TimeSheetTreeBuilder(IEnumerable<ColumnOption> columns, bool addTotalsNode, TotalsColumnGenerator totalsColumnGenerator)
        {
            _columns = columns.ToArray();
            _addTotalsNode = addTotalsNode;
            _totalsColumnGenerator = totalsColumnGenerator;
            // The totals node collects every activity, even when GetTreeList leaves it out.
            _totalsNode = new TagNode(new string[0], true, totalsColumnGenerator.ColumnsCount);
        }

        public void AddActivitiy(TimeSheetActivity activity)
        {
            var values = _columns.Select(c => GetValue(c.ColumnType, activity)).ToArray();
            // A newline separates the column values in the key.
            var key = string.Join("\n", values);
            if (!_nodes.TryGetValue(key, out var node))
            {
                node = new TagNode(values, false, _totalsColumnGenerator.ColumnsCount);
                _nodes.Add(key, node);
            }

            // Time-sheet times are used, so columns follow the shifted day start.
            var columnSeconds = _totalsColumnGenerator.GetColumnSeconds(activity.TimeSheetStartTime, activity.TimeSheetEndTime);
            node.Add(activity, columnSeconds);
            _totalsNode.Add(activity, columnSeconds);
        }

        public void UpdateRoundedTotals(TimeSheetRounding rounding)
        {
            foreach (var node in _nodes.Values)
            {
                // Call this after the last AddActivitiy; activities added later are not in the
                // rounded totals.
                node.RoundedPartialTotals = node.PartialTotals.Select(rounding.Round).ToArray();
            }

            // Two nodes of 400 s with 15-minute Nearest rounding: summing the rounded parts gives
            // 0, while rounding the total (800 s) gives 900.
            _totalsNode.RoundedPartialTotals = rounding.SumRoundedValues ?
                _totalsNode.PartialTotals.Select((t, i) => _nodes.Values.Sum(n => n.RoundedPartialTotals[i])).ToArray() :
                _totalsNode.PartialTotals.Select(rounding.Round).ToArray();
        }

        // The totals node (when asked for) and the nodes in name order; empty when no activity was added.
        public List<TagNode> GetTreeList()
        {
            // Nodes are sorted by display name, ignoring case. The totals node goes in front.
            var nodes = _nodes.Values.OrderBy(TagNode.GetDisplayName, StringComparer.OrdinalIgnoreCase).ToList();
            if (_addTotalsNode && nodes.Count > 0)
            {
                nodes.Insert(0, _totalsNode);
            }

            return nodes;
        }

        private static string GetValue(ColumnType columnType, TimeSheetActivity activity)
        {
            switch (columnType)
            {
                case ColumnType.Tags:
                    return activity.TagCombination;
                default:
                    throw new ArgumentOutOfRangeException(nameof(columnType));
            }
        }
    }
}
