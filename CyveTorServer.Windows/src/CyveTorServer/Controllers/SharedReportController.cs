/*
 * An ASP.NET Core controller that serves reports which can be reached through a hash instead of a
 * signed-in user. Each action first looks up the shared report by that hash and returns 403
 * Forbidden when none is found. Get renders the page shell with the report name and part of the
 * server settings. GetSharedReport runs one tag query per stored tag combination.
 * GetSharedReportTable feeds matching activities into a time-sheet tree, then slices the tree's
 * per-column totals into capped groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Handlers;
using Oblatix.CyveTor.Server.Handlers.WebSite.Analytics;
using Oblatix.CyveTor.Server.Handlers.WebSite.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.Serialization;
using Oblatix.CyveTor.Server.Serialization.Json;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.SharedReports;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;
using Oblatix.CyveTor.Shared.TimeSheet;
using Microsoft.AspNetCore.Mvc;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ReportQueries.Tags;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace CyveTorServer.Controllers
{
    [Route("sharedReport")]
    public class SharedReportController : Controller
    {
        /// <summary>
        /// All dependencies are injected through the constructor and only read afterwards.
        /// </summary>
        private readonly IServerSettingsService _settingsService;
        private readonly SharedReportsDatabase _sharedReportsDatabase;
        private readonly Shared.Storage.Reporting.ReportQueries.Tags.TagReports _tagReports;
        private readonly AnalyticsService _analyticsService;
        private readonly Oblatix.CyveTor.Shared.CyveTorGrammar.MTGrammarWrapper _queryParser;
        private readonly TimeSheetActivityReader _timeSheetActivityReader;
        private readonly Shared.Storage.Users.IUserDatabase _userDatabase;
        private readonly Shared.Storage.Timelines.ITimelineService _timelineService;
        private readonly Shared.Storage.Timelines.Diagnostics.TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

        public SharedReportController(IServerSettingsService settingsService, SharedReportsDatabase sharedReportsDatabase, Shared.Storage.Reporting.ReportQueries.Tags.TagReports tagReports, AnalyticsService analyticsService, Oblatix.CyveTor.Shared.CyveTorGrammar.MTGrammarWrapper queryParser, TimeSheetActivityReader timeSheetActivityReader, Shared.Storage.Users.IUserDatabase userDatabase, Shared.Storage.Timelines.ITimelineService timelineService, Shared.Storage.Timelines.Diagnostics.TimelineEnvironmentDatabase timelineEnvironmentDatabase)
        {
            _settingsService = settingsService;
            _sharedReportsDatabase = sharedReportsDatabase;
            _tagReports = tagReports;
            _analyticsService = analyticsService;
            _queryParser = queryParser;
            _timeSheetActivityReader = timeSheetActivityReader;
            _userDatabase = userDatabase;
            _timelineService = timelineService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        }

        [HttpGet]
        [Route("{id}")]
        public async Task<IActionResult> Get(string id)
        {
            // The route segment is used as the shared-report hash, the same lookup the other two
            // actions make with their hash parameter.
            var sharedReport = await _sharedReportsDatabase.GetSharedReportByHashAsync(id, CancellationToken.None);
            if (sharedReport == null)
            {
                return new StatusCodeResult((int)System.Net.HttpStatusCode.Forbidden);
            }

            var settings = await _settingsService.GetAsync(CancellationToken.None);
            // The loaded settings are wrapped in a new ServerSettings with the mailing,
            // active-time, setup and custom work-time sections set to null, so those sections are
            // left out of the JSON handed to the page.
            var siteSettings = new ServerSettings(settings)
            {
                MailingSettings = null, ActiveTimeSettings = null, Setup = null, CustomWorkTimeSettings = null
            };

            var sharedReportModel = new SharedReportHomeModel
            {
                Title = sharedReport.Name,
                Settings = JsonSerializer.Serialize(siteSettings)
            };
            return View("SharedReport", sharedReportModel);
        }

        [Route("getSharedReport")]
        [HttpGet]
        public async Task<IActionResult> GetSharedReport(string from, string to, string groupBy, string hash)
        {
            var sharedReport = await _sharedReportsDatabase.GetSharedReportByHashAsync(hash, CancellationToken.None);
            if (sharedReport == null)
            {
                return new StatusCodeResult((int)System.Net.HttpStatusCode.Forbidden);
            }

            // A missing or unparseable groupBy falls back to Day totals instead of failing the
            // request.
            if (!Enum.TryParse<TagReportTotalBy>(groupBy, out var totalBy))
            {
                totalBy = TagReportTotalBy.Day;
            }

            var fromDate = from.ToDate();
            var toDate = to.ToDate();

            // A single users-level report query is built once and shared by every tag query in the
            // loop below.
            var reportQuery = await _analyticsService.CreateReportQueryAsync(ReportGroupType.Users, null, null, CancellationToken.None, true);

            var tagReportResultByTagCombination = new List<Tuple<string, TagReportResult>>();
            // Combinations are queried one after another, and each result stays paired with its
            // combination string in the stored order.
            foreach (var tagCombination in sharedReport.TagCombinations)
            {
                // The report's stored integer billable filter is cast straight to
                // TagLabelFilterType and applied to the Billable label.
                var query = new GetTagsQuery(fromDate, toDate, null, null, tagCombination, totalBy, new TagLabelFilter(Oblatix.CyveTor.Shared.Tags.Labels.TagLabels.Billable, (TagLabelFilterType)sharedReport.BillableFilterType), reportQuery);
                var tagReportResult = await _tagReports.GetAsync(query, CancellationToken.None);
                tagReportResultByTagCombination.Add(Tuple.Create(tagCombination, tagReportResult));
            }

            return new ObjectResult(SharedReportViewModel.Create(sharedReport.Name, tagReportResultByTagCombination.ToArray()));
        }

        [Route("getSharedReportTable")]
        [HttpGet]
        public async Task<IActionResult> GetSharedReportTable(string from, string to, string groupBy, string hash, int maxResultCount)
        {
            var sharedReport = await _sharedReportsDatabase.GetSharedReportByHashAsync(hash, CancellationToken.None);
            if (sharedReport == null)
            {
                return new StatusCodeResult((int)System.Net.HttpStatusCode.Forbidden);
            }

            var settings = await _settingsService.GetAsync(CancellationToken.None);

            var fromDate = from.ToDate();
            var toDate = to.ToDate();

            var reportQuery = await _analyticsService.CreateReportQueryAsync(ReportGroupType.Users, null, null, CancellationToken.None, true);
            // Only the first tag combination is used: it is wrapped in a case-insensitive pattern
            // anchored at the start. This expects at least one combination, since the index throws
            // on an empty list.
            var matcher = new QueryToActivityMatcher(_queryParser, $"#\"(?i:^{sharedReport.TagCombinations[0]})\"");
            // Only activities are restricted to billable ones when the filter is Include. Exclude
            // and any other value read all activities.
            var onlyBillable = sharedReport.BillableFilterType == (int)TagLabelFilterType.Include;

            var totalBy = GetTimeSheetTotalByFromGroupByParam(groupBy);
            // Columns run from the start of fromDate to the start of toDate, sliced by the chosen
            // total type, with weeks beginning on the configured first day.
            var totalsColumnGenerator = new TotalsColumnGenerator(settings.FirstDayOfWeek, totalBy, fromDate.StartDateTime(), toDate.StartDateTime(), null);

            // The tree is grouped by tag columns only.
            var columns = ColumnOptions.Columns.Where(c => c.ColumnType == ColumnType.Tags);
            var timeSheetTreeBuilder = new TimeSheetTreeBuilder(columns, true, totalsColumnGenerator);

            // Activities must be added before totals are rounded, because the grouping step reads
            // RoundedPartialTotals. The rounding passed here uses RoundingOption.None with a zero
            // value.
            await AddActivitesToTimesheetTreeBuilderAsync(reportQuery, fromDate, toDate, onlyBillable, matcher, timeSheetTreeBuilder, settings.ShiftDayStart, CancellationToken.None);
            timeSheetTreeBuilder.UpdateRoundedTotals(new TimeSheetRounding(false, 0, RoundingOption.None, false));

            var nodes = timeSheetTreeBuilder.GetTreeList();
            // An empty tree returns a null body instead of an empty group list.
            if (nodes == null || !nodes.Any())
            {
                return new ObjectResult(null);
            }

            var groups = GetSharedReportTableGroups(totalsColumnGenerator, nodes, maxResultCount,
                settings.ShiftDayStart);

            var model = new SharedReportTableViewModel
            {
                Groups = groups
            };

            return new ObjectResult(model);
        }

        private async Task AddActivitesToTimesheetTreeBuilderAsync(Shared.Storage.Reporting.CommonQueries.CommonReportQuery reportQuery, Date fromDate, Date toDate, bool onlyBillable, QueryToActivityMatcher queryMatcher, TimeSheetTreeBuilder timeSheetTreeBuilder, int shiftDayStart, CancellationToken cancellationToken)
        {
            // For each timeline in the report query, the owner is loaded (Single throws unless
            // exactly one user comes back), then the timeline and its environment.
            foreach (var commonTimeline in reportQuery.Timelines)
            {
                var srvUsers = await _userDatabase.GetUsersAsync(cancellationToken, commonTimeline.Owner.UserId);
                var srvUser = srvUsers.Single();

                Shared.Storage.Timelines.Timeline timeline = await _timelineService.GetTimelineAsync(commonTimeline.TimelineKey, cancellationToken);

                var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);

                // The range ends at the end of toDate, so the last day is included. Only
                // activities that the tag matcher accepts reach the tree builder.
                await _timeSheetActivityReader.EnumerateActivitiesAsync(srvUser, timeline, timelineEnvironment, fromDate.StartDateTime(), toDate.EndDateTime(), onlyBillable, shiftDayStart, activity =>
                {
                    if (queryMatcher.IsSatisfiedBy(activity, true))
                    {
                        timeSheetTreeBuilder.AddActivitiy(activity);
                    }
                }, CancellationToken.None);
            }
        }

        /// <summary>
        /// Walks the columns in order, keeping currentPartialTotalIndex equal to the column's
        /// position. Each column's items are the non-total nodes with positive seconds in that
        /// column, converted to hours and sorted largest first. Each node's comments are taken from
        /// the column start shifted by shiftDayStart hours in UTC up to the next column's shifted
        /// start. The last column has no upper bound, and a DateTime.MinValue column has no lower
        /// bound.
        /// </summary>
        private SharedReportTableGroupViewModel[] GetSharedReportTableGroups(TotalsColumnGenerator totalsColumnGenerator, List<TagNode> nodes, int maxResultCount, int shiftDayStart)
        {
            int groupsResultCount = 0;
            int currentPartialTotalIndex = 0;
            var groups = new List<SharedReportTableGroupViewModel>();
            foreach (var column in totalsColumnGenerator.Columns)
            {
                var columnItems = nodes
                    .Where(n => !n.IsTotalsNode && n.RoundedPartialTotals[currentPartialTotalIndex] > 0)
                    .Select(n => new SharedReportTableGroupItemViewModel(TagNode.GetDisplayName(n), n.GetCommentsInRange(column == DateTime.MinValue ? DateTimeOffset.MinValue : new DateTimeOffset(column.AddHours(shiftDayStart), TimeSpan.Zero), totalsColumnGenerator.ColumnsCount > (currentPartialTotalIndex + 1) ? new DateTimeOffset(totalsColumnGenerator.Columns[currentPartialTotalIndex + 1].AddHours(shiftDayStart), TimeSpan.Zero) : (DateTimeOffset?)null), TimeSpan.FromSeconds(n.RoundedPartialTotals[currentPartialTotalIndex]).TotalHours))
                    .OrderByDescending(x => x.TotalHours)
                    .ToArray();
                
                // An empty column adds no group, but the index still advances so it stays aligned
                // with the next column.
                if (columnItems.Length == 0)
                {
                    currentPartialTotalIndex++;
                    continue;
                }

                // The group total is summed before any truncation, so it still covers items
                // dropped by the cap.
                double totalHours = columnItems.Sum(t => t.TotalHours);
                // The cap counts items across all groups. With maxResultCount 10 and 7 items
                // already added, a column of 5 gives 12 ≥ 10, so only 3 are kept, the group is
                // flagged false and the loop stops. A column of exactly 3 also gives 10 and stops
                // the same way.
                if (groupsResultCount + columnItems.Length >= maxResultCount)
                {
                    columnItems = columnItems.Take(maxResultCount - groupsResultCount).ToArray();
                    groups.Add(new SharedReportTableGroupViewModel(column, columnItems, totalHours, false));
                    break;
                }

                // Below the cap, the whole column is added, flagged true, and the running item
                // count grows.
                groupsResultCount += columnItems.Length;
                groups.Add(new SharedReportTableGroupViewModel(column, columnItems, totalHours, true));
                currentPartialTotalIndex++;
            }

            return groups.ToArray();
        }

        /// <summary>
        /// Uses the same Day fallback as GetSharedReport, and maps each report total-by value to
        /// the time-sheet total type. None becomes a single Total column.
        /// </summary>
        private TotalType GetTimeSheetTotalByFromGroupByParam(string groupBy)
        {
            if (!Enum.TryParse<TagReportTotalBy>(groupBy, out var totalBy))
            {
                totalBy = TagReportTotalBy.Day;
            }

            switch (totalBy)
            {
                case TagReportTotalBy.None: return TotalType.Total;
                case TagReportTotalBy.Day: return TotalType.Day;
                case TagReportTotalBy.Week: return TotalType.Week;
                case TagReportTotalBy.Month: return TotalType.Month;
                case TagReportTotalBy.Year: return TotalType.Year;
                default: return TotalType.Day;
            }
        }
    }
}
