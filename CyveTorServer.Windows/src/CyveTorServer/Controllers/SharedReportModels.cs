/*
 * View models for a shared tag report. The chart models hold hours per column for each tag
 * combination, and the table models hold dated groups with notes and hours for each tag
 * combination. The Create methods turn TagReportResult data, counted in seconds, into hours. The
 * table's completeness comes from its last group.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Server.Handlers.Api;
using Oblatix.CyveTor.Server.Serialization.Json;
using Oblatix.CyveTor.Server.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared;

namespace CyveTorServer.Controllers
{
	public class SharedReportHomeModel
	{
		public string Title { get; set; }

		public string Settings { get; set; }
	}

	public class SharedReportViewModel
	{
		public string Name { get; set; }

		public object[] Columns { get; set; }

		/// <summary>
		/// Recomputed on every read from the combinations' own totals; zero when the array is
		/// empty.
		/// </summary>
		public double TotalHours => TagCombinations.Sum(tc => tc.TotalHours);

		public SharedReportTagCombinationViewModel[] TagCombinations { get; set; }

		/// <summary>
		/// Columns come from the first result only; an empty array gives null Columns and no
		/// combinations.
		/// </summary>
		public static SharedReportViewModel Create(string name, Tuple<string, TagReportResult>[] tagReportResultByTagCombination)
		{
			return new SharedReportViewModel
			{
				Name = name,
				Columns = tagReportResultByTagCombination.FirstOrDefault()?.Item2.Columns,
				TagCombinations = tagReportResultByTagCombination
					.Select(SharedReportTagCombinationViewModel.Create).ToArray()
			};
		}
	}

	public class SharedReportTagCombinationViewModel
	{
		public string Name { get; set; }

		public double[] Hours { get; set; }

		public string Color { get; set; }

		public double TotalHours => Hours.Sum();

		public static SharedReportTagCombinationViewModel Create(Tuple<string, TagReportResult> tagReportResultByTagCombination)
		{
			string tagCombination = tagReportResultByTagCombination.Item1;
			TagReportResult tagReportResult = tagReportResultByTagCombination.Item2;
			return new SharedReportTagCombinationViewModel
			{
				Name = tagCombination,
				Color = $"#{tagCombination.GetRandomColor().ToRgbString()}",
				Hours = tagReportResult.Columns
					.Select((c, i) => TimeSpan.FromSeconds(tagReportResult.TotalSeconds.Sum(r => r[i])).TotalHours).
					ToArray()
			};
		}
	}

	public class SharedReportTableViewModel
	{
		public SharedReportTableGroupViewModel[] Groups { get; set; }

		public bool IsComplete => GetIsComplete();

		/// <summary>
		/// The table counts as complete when its last group is complete; a null or empty Groups
		/// array counts as complete.
		/// </summary>
		private bool GetIsComplete()
		{
			return Groups?.LastOrDefault()?.IsComplete ?? true;
		}
	}

	public class SharedReportTableGroupViewModel
	{
		public DateTime Date { get; set; }

		public double TotalHours { get; set; }

		public SharedReportTableGroupItemViewModel[] Tags { get; set; }

		public bool IsComplete { get; set; }

		public SharedReportTableGroupViewModel(DateTime date, SharedReportTableGroupItemViewModel[] tags, double totalHours, bool isComplete)
		{
			this.Date = date;
			this.Tags = tags;
			this.TotalHours = totalHours;
			this.IsComplete = isComplete;
		}
	}

	public class SharedReportTableGroupItemViewModel
	{
		public string TagCombination { get; set; }

		public string Notes { get; set; }

		public double TotalHours { get; set; }

		public SharedReportTableGroupItemViewModel(string tagCombination, string notes, double totalHours)
		{
			this.TagCombination = tagCombination;
			this.Notes = notes;
			this.TotalHours = totalHours;
		}
	}
}
