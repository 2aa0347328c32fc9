using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTorServer.Controllers;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Server.Handlers.WebSite.Analytics.TimeSheet;
using Oblatix.CyveTor.Shared.CyveTorGrammar;
using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.TimeSheet;
using Shared.Storage.Reporting.ReportQueries.Tags;
using Shared.Storage.Timelines;
using Xunit;

namespace CyveTor.Server.Tests
{
	public class SharedReportRuleTests
	{
		/// <summary>
		/// Each column starts at the beginning of its period, on or before the range start. A
		/// Wednesday start gives the Monday before it, or the Sunday before it when weeks begin on
		/// Sunday. The single Total column is DateTime.MinValue.
		/// </summary>
		[Theory]
		[InlineData(DayOfWeek.Monday, TotalType.Week, "2026-03-04", "2026-03-16", "2026-03-02,2026-03-09,2026-03-16")]
		[InlineData(DayOfWeek.Sunday, TotalType.Week, "2026-03-04", "2026-03-16", "2026-03-01,2026-03-08,2026-03-15")]
		[InlineData(DayOfWeek.Monday, TotalType.Day, "2026-02-27", "2026-03-02", "2026-02-27,2026-02-28,2026-03-01,2026-03-02")]
		[InlineData(DayOfWeek.Monday, TotalType.Month, "2026-03-15", "2026-05-02", "2026-03-01,2026-04-01,2026-05-01")]
		[InlineData(DayOfWeek.Monday, TotalType.Year, "2025-12-31", "2026-01-01", "2025-01-01,2026-01-01")]
		[InlineData(DayOfWeek.Monday, TotalType.Total, "2026-03-04", "2026-03-16", "0001-01-01")]
		public void ColumnsStartAtTheFirstDayOfEachPeriod(DayOfWeek firstDayOfWeek, TotalType totalType, string from, string to, string expected)
		{
			var generator = new TotalsColumnGenerator(firstDayOfWeek, totalType, Day(from), Day(to), null);

			Assert.Equal(expected, string.Join(",", generator.Columns.Select(c => c.ToString("yyyy-MM-dd"))));
		}

		[Fact]
		public void AnActivityOverMidnightCountsInBothDays()
		{
			var generator = new TotalsColumnGenerator(DayOfWeek.Monday, TotalType.Day, Day("2026-03-02"), Day("2026-03-04"), null);

			// An activity from 23:00 to 00:30 puts 3600 s in the first day, 1800 s in the second
			// and nothing in the third.
			Assert.Equal(new double[] { 3600, 1800, 0 }, generator.GetColumnSeconds(Day("2026-03-02").AddHours(23), Day("2026-03-03").AddMinutes(30)));
		}

		/// <summary>
		/// 15 minutes is 900 s. Up takes 1000 s to 1800 and Down takes it to 900. Nearest rounds
		/// the 450 s half step upward, so 1349 gives 900 and 1350 gives 1800. A disabled rounding
		/// returns its input unchanged.
		/// </summary>
		[Theory]
		[InlineData(true, 15, RoundingOption.Up, 1000, 1800)]
		[InlineData(true, 15, RoundingOption.Down, 1000, 900)]
		[InlineData(true, 15, RoundingOption.Nearest, 1349, 900)]
		[InlineData(true, 15, RoundingOption.Nearest, 1350, 1800)]
		[InlineData(true, 15, RoundingOption.None, 1000, 1000)]
		[InlineData(false, 15, RoundingOption.Up, 1000, 1000)]
		public void RoundingRoundsToTheMinutes(bool enabled, int minutes, RoundingOption option, double seconds, double expected)
		{
			Assert.Equal(expected, new TimeSheetRounding(enabled, minutes, option, false).Round(seconds));
		}

		[Theory]
		[InlineData(true, 3600)]
		[InlineData(false, 1800)]
		public void TheTotalsNodeSumsTheRoundedNodesOrRoundsItsOwnTotal(bool sumRoundedValues, double expectedTotal)
		{
			// Two 10-minute activities under 30-minute Up rounding. Summing the rounded nodes
			// gives 1800 + 1800 = 3600 s, while rounding the 1200 s total itself gives 1800 s.
			var builder = new TimeSheetTreeBuilder(ColumnOptions.Columns, true,
				new TotalsColumnGenerator(DayOfWeek.Monday, TotalType.Total, Day("2026-03-02"), Day("2026-03-02"), null));
			builder.AddActivitiy(Activity("2026-03-02T08:00:00", "2026-03-02T08:10:00", false, "A"));
			builder.AddActivitiy(Activity("2026-03-02T09:00:00", "2026-03-02T09:10:00", false, "B"));

			builder.UpdateRoundedTotals(new TimeSheetRounding(true, 30, RoundingOption.Up, sumRoundedValues));

			var nodes = builder.GetTreeList();
			Assert.Equal(new[] { "Total", "A", "B" }, nodes.Select(TagNode.GetDisplayName));
			Assert.Equal(expectedTotal, nodes[0].RoundedPartialTotals[0]);
		}

		[Fact]
		public void TheNodesNotesAreThoseOfItsActivitiesStartingInTheRangeWhateverItsOffset()
		{
			var builder = new TimeSheetTreeBuilder(ColumnOptions.Columns, true,
				new TotalsColumnGenerator(DayOfWeek.Monday, TotalType.Total, Day("2026-03-02"), Day("2026-03-02"), null));
			foreach (var (start, notes) in new[] { ("2026-03-02T08:00:00", "early"), ("2026-03-02T09:30:00", "late") })
			{
				var activity = Activity(start, "2026-03-02T09:45:00", false, "A");
				activity.Notes = notes;
				builder.AddActivitiy(activity);
			}

			// The range is 07:00 to 09:00 UTC. The 08:00 activity starts inside it and the 09:30
			// one does not, even though 09:30 lies between the range's clock times 09:00 and
			// 11:00.
			var offset = TimeSpan.FromHours(2);
			Assert.Equal("early", builder.GetTreeList()[1].GetCommentsInRange(new DateTimeOffset(2026, 3, 2, 9, 0, 0, offset), new DateTimeOffset(2026, 3, 2, 11, 0, 0, offset)));
		}

		[Fact]
		public void ATableWithoutGroupsIsComplete()
		{
			Assert.True(new SharedReportTableViewModel { Groups = new SharedReportTableGroupViewModel[0] }.IsComplete);
		}

		/// <summary>
		/// With matchTagCombination the tags are matched as one text, "ProjectX, Meeting", so the
		/// anchored ^Meeting fails there. Matching each tag on its own accepts it. (?i:) makes the
		/// match ignore case.
		/// </summary>
		[Theory]
		[InlineData("#\"(?i:^projectx)\"", true, true)]
		[InlineData("#\"(?i:^ProjectX, Meeting)\"", true, true)]
		[InlineData("#\"(?i:^Meeting)\"", true, false)]
		[InlineData("#\"(?i:^Meeting)\"", false, true)]
		[InlineData("#\"(?i:^Project$)\"", false, false)]
		public void TheTagQueryMatchesTheTagCombinationOrEachTag(string query, bool matchTagCombination, bool expected)
		{
			var matcher = new QueryToActivityMatcher(new MTGrammarWrapper(), query);

			Assert.Equal(expected, matcher.IsSatisfiedBy(Activity("2026-03-02T08:00:00", "2026-03-02T09:00:00", false, "ProjectX", "Meeting"), matchTagCombination));
		}

		/// <summary>
		/// A query must be # followed by a quoted pattern; a bare tag and an unquoted pattern throw
		/// FormatException.
		/// </summary>
		[Theory]
		[InlineData("ProjectX")]
		[InlineData("#ProjectX")]
		public void AQueryOutsideTheGrammarIsRefused(string query)
		{
			Assert.Throws<FormatException>(() => new MTGrammarWrapper().Parse(query));
		}

		/// <summary>
		/// None keeps every activity, Include keeps only billable ones, and Exclude keeps only
		/// non-billable ones.
		/// </summary>
		[Theory]
		[InlineData(TagLabelFilterType.None, true, true)]
		[InlineData(TagLabelFilterType.None, false, true)]
		[InlineData(TagLabelFilterType.Include, true, true)]
		[InlineData(TagLabelFilterType.Include, false, false)]
		[InlineData(TagLabelFilterType.Exclude, true, false)]
		[InlineData(TagLabelFilterType.Exclude, false, true)]
		public void TheBillableFilterKeepsTheActivitiesOfItsType(TagLabelFilterType filterType, bool billable, bool expected)
		{
			var filter = new TagLabelFilter(TagLabels.Billable, filterType);

			Assert.Equal(expected, filter.IsSatisfiedBy(Activity("2026-03-02T08:00:00", "2026-03-02T09:00:00", billable, "A")));
		}

		[Theory]
		[InlineData(0, false, "2026-03-02T23:00:00Z-2026-03-03T00:00:00Z A,B")]
		[InlineData(4, false, "2026-03-02T23:00:00Z-2026-03-03T02:00:00Z A,B|2026-03-03T03:00:00Z-2026-03-03T04:00:00Z A")]
		[InlineData(4, true, "2026-03-03T03:00:00Z-2026-03-03T04:00:00Z A")]
		public async Task TheReaderCutsActivitiesToTheShiftedDaysAndKeepsBillableOnesWhenAsked(int shiftDayStart, bool onlyBillable, string expected)
		{
			// Changes replay in sequence: list 3 holds groups A and B, and list 4 holds A only.
			// The update to activity 6 carries only the changed fields and still keeps its times.
			// Activity 7 lies in the range but is deleted, so it never appears.
			var changes = new[]
			{
				Change(1, TimelineChangeType.Create, "group", 1, new { key = "A" }),
				Change(2, TimelineChangeType.Create, "group", 2, new { key = "B" }),
				Change(3, TimelineChangeType.Create, "groupList", 3, new { groupIds = new[] { 1, 2 } }),
				Change(4, TimelineChangeType.Create, "groupList", 4, new { groupIds = new[] { 1 } }),
				Change(5, TimelineChangeType.Create, "activity", 5, new { startTime = "2026-03-02T23:00:00Z", endTime = "2026-03-03T02:00:00Z", groupListId = 3 }),
				Change(6, TimelineChangeType.Create, "activity", 6, new { startTime = "2026-03-03T03:00:00Z", endTime = "2026-03-03T05:00:00Z", groupListId = 3 }),
				Change(7, TimelineChangeType.Update, "activity", 6, new { billable = true, groupListId = 4 }),
				Change(8, TimelineChangeType.Create, "activity", 7, new { startTime = "2026-03-02T10:00:00Z", endTime = "2026-03-02T11:00:00Z", groupListId = 3 }),
				Change(9, TimelineChangeType.Delete, "activity", 7, null)
			};
			var reader = new TimeSheetActivityReader(new ChangesTimelineDatabase(changes));
			var activities = new List<string>();

			// The to day is exclusive and shiftDayStart moves the day boundary by that many hours.
			// With 0 the range ends at midnight, which cuts activity 5 at 00:00 and leaves out
			// activity 6. With 4 it ends at 04:00, so activity 5 stays whole and activity 6 is cut
			// to 03:00-04:00. Only activity 6 is billable.
			await reader.EnumerateActivitiesAsync(null, new Timeline { PublicChangeLog = new TimelineChangeLog { ChangeLogKey = "k" } }, null,
				Day("2026-03-02"), Day("2026-03-03"), onlyBillable, shiftDayStart,
				a => activities.Add($"{a.StartTime:yyyy-MM-ddTHH:mm:ssZ}-{a.EndTime:yyyy-MM-ddTHH:mm:ssZ} {string.Join(",", a.Tags)}"), CancellationToken.None);

			Assert.Equal(expected, string.Join("|", activities));
		}

		private static DateTime Day(string text)
		{
			// Parsed with the invariant culture; the result has an unspecified Kind.
			return DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		private static TimeSheetActivity Activity(string start, string end, bool billable, params string[] tags)
		{
			// The time-sheet times equal the activity's own times, as for an activity not cut by
			// the range.
			var startTime = DateTime.Parse(start, CultureInfo.InvariantCulture);
			var endTime = DateTime.Parse(end, CultureInfo.InvariantCulture);
			return new TimeSheetActivity
			{
				Tags = tags, IsBillable = billable, StartTime = startTime, EndTime = endTime, TimeSheetStartTime = startTime, TimeSheetEndTime = endTime
			};
		}

		/// <summary>
		/// Values is null when none are given, as for the delete above.
		/// </summary>
		private static TimelineChange Change(int sequence, TimelineChangeType changeType, string entityType, int entityId, object values)
		{
			return new TimelineChange
			{
				Sequence = sequence, ChangeType = changeType, EntityType = entityType, EntityId = entityId,
				Values = values == null ? null : JObject.FromObject(values)
			};
		}

		/// <summary>
		/// Returns every change for any key and starting sequence. The timeline lookups throw, so a
		/// reader that calls them fails the test.
		/// </summary>
		private class ChangesTimelineDatabase : ITimelineDatabase
		{
			private readonly TimelineChange[] _changes;

			public ChangesTimelineDatabase(TimelineChange[] changes)
			{
				_changes = changes;
			}

			public Task<TimelineChange[]> GetChangesAsync(string changeLogKey, int fromSequence, CancellationToken ct) => Task.FromResult(_changes);

			public Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken ct) => throw new NotSupportedException();

			public Task<Timeline[]> GetTimelinesAsync(CancellationToken ct) => throw new NotSupportedException();
		}
	}
}
