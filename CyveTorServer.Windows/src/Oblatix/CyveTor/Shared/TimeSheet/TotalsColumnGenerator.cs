using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Shared.TimeSheet
{
    // The columns of a time sheet: the first day of each day, week, month or year from 'from' to 'to',
    // or one column (DateTime.MinValue) for the whole range; without the columns that includeColumn (when given) leaves out.
    public class TotalsColumnGenerator
    {
        // Where each column ends: the start of the next day/week/month/year, left out or not.
        private readonly List<DateTime> _columnEnds;

        public List<DateTime> Columns { get; }

        public int ColumnsCount => Columns.Count;

        public TotalsColumnGenerator(DayOfWeek firstDayOfWeek, TotalType totalType, DateTime from, DateTime to, Func<DateTime, bool> includeColumn)
        {
            // Only the dates count; the times of day in 'from' and 'to' are dropped.
            var allColumns = CreateColumns(firstDayOfWeek, totalType, from.Date, to.Date).ToList();
            // Indexes are kept so that an included column still ends where the next generated
            // column starts, even if that column is left out.
            var included = Enumerable.Range(0, allColumns.Count).Where(i => includeColumn == null || includeColumn(allColumns[i])).ToList();
            Columns = included.Select(i => allColumns[i]).ToList();
            // The last generated column has no end, so time after 'to' still counts in it.
            _columnEnds = included.Select(i => i + 1 < allColumns.Count ? allColumns[i + 1] : DateTime.MaxValue).ToList();
        }

        // The seconds of the time from start to end in each column (a column lasts until the next one, left out or not, starts).
        public double[] GetColumnSeconds(DateTime start, DateTime end)
        {
            var seconds = new double[ColumnsCount];
            for (int i = 0; i < ColumnsCount; i++)
            {
                var columnEnd = _columnEnds[i];
                // The activity is clipped to the column. An activity wholly outside the column, or
                // one whose end is not after its start, adds 0.
                var overlapStart = start > Columns[i] ? start : Columns[i];
                var overlapEnd = end < columnEnd ? end : columnEnd;
                if (overlapEnd > overlapStart)
                {
                    seconds[i] = (overlapEnd - overlapStart).TotalSeconds;
                }
            }

            return seconds;
        }

        private static IEnumerable<DateTime> CreateColumns(DayOfWeek firstDayOfWeek, TotalType totalType, DateTime from, DateTime to)
        {
            switch (totalType)
            {
                case TotalType.Total:
                    // This single column runs from DateTime.MinValue to DateTime.MaxValue, so it
                    // holds all time.
                    return new[] { DateTime.MinValue };
                case TotalType.Week:
                    // This steps back to the week's first day. With Monday first, a Thursday goes
                    // back (4 - 1 + 7) % 7 = 3 days and a Sunday goes back 6. The +7 keeps the
                    // remainder non-negative.
                    var weekStart = from.AddDays(-(((int)from.DayOfWeek - (int)firstDayOfWeek + 7) % 7));
                    return Enumerate(weekStart, to, d => d.AddDays(7));
                case TotalType.Month:
                    return Enumerate(new DateTime(from.Year, from.Month, 1), to, d => d.AddMonths(1));
                case TotalType.Year:
                    return Enumerate(new DateTime(from.Year, 1, 1), to, d => d.AddYears(1));
                default:
                    return Enumerate(from, to, d => d.AddDays(1));
            }
        }

        private static IEnumerable<DateTime> Enumerate(DateTime first, DateTime last, Func<DateTime, DateTime> next)
        {
            // The period containing 'last' is included because a column is made while its start is
            // not after 'last'. Day columns are empty when 'from' is after 'to'.
            for (var column = first; column <= last; column = next(column))
            {
                yield return column;
            }
        }
    }
}
