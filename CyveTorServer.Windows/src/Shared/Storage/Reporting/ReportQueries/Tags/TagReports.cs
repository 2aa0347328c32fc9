using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Handlers.WebSite.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.TimeSheet;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Users;

namespace Shared.Storage.Reporting.ReportQueries.Tags
{
    public class TagReports
    {
        private readonly IServerSettingsService _settingsService;
        private readonly IUserDatabase _userDatabase;
        private readonly ITimelineService _timelineService;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly TimeSheetActivityReader _activityReader;

        public TagReports(IServerSettingsService settingsService, IUserDatabase userDatabase, ITimelineService timelineService,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase, TimeSheetActivityReader activityReader)
        {
            _settingsService = settingsService;
            _userDatabase = userDatabase;
            _timelineService = timelineService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _activityReader = activityReader;
        }

        // One row per timeline of the query's report query, one column per day/week/month/year (or one for None).
        public async Task<TagReportResult> GetAsync(GetTagsQuery query, CancellationToken cancellationToken)
        {
            var settings = await _settingsService.GetAsync(cancellationToken).ConfigureAwait(false);
            // Times of day are ignored. Columns run up to the period that contains To.
            var columns = new TotalsColumnGenerator(query.FirstDayOfWeek ?? settings.FirstDayOfWeek, GetTotalType(query.TotalBy),
                query.From.StartDateTime(), query.To.StartDateTime(), null);

            // Timelines are read one after another, each needing a user, timeline and environment
            // lookup.
            var rows = new double[query.ReportQuery.Timelines.Length][];
            for (int i = 0; i < rows.Length; i++)
            {
                var row = rows[i] = new double[columns.ColumnsCount];
                var commonTimeline = query.ReportQuery.Timelines[i];
                // Single throws unless exactly one user has the owner's id.
                var user = (await _userDatabase.GetUsersAsync(cancellationToken, commonTimeline.Owner.UserId).ConfigureAwait(false)).Single();
                var timeline = await _timelineService.GetTimelineAsync(commonTimeline.TimelineKey, cancellationToken).ConfigureAwait(false);
                var environment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);

                // Reading runs from the start of From to the end of To, so both days count.
                await _activityReader.EnumerateActivitiesAsync(user, timeline, environment, query.From.StartDateTime(), query.To.EndDateTime(), false,
                    query.ShiftDayStart ?? settings.ShiftDayStart, activity =>
                    {
                        // Tags are matched by prefix, ignoring case, and then filtered by label.
                        if (activity.TagCombination.StartsWith(query.TagCombination, StringComparison.OrdinalIgnoreCase) && query.LabelFilter.IsSatisfiedBy(activity))
                        {
                            // The last column has no end, so time-sheet time past To still counts
                            // in it.
                            var seconds = columns.GetColumnSeconds(activity.TimeSheetStartTime, activity.TimeSheetEndTime);
                            for (int c = 0; c < row.Length; c++)
                            {
                                row[c] += seconds[c];
                            }
                        }
                    }, cancellationToken).ConfigureAwait(false);
            }

            return new TagReportResult
            {
                Columns = query.TotalBy == TagReportTotalBy.None ?
                    new object[] { query.From.StartDateTime() } :
                    columns.Columns.Cast<object>().ToArray(),
                TotalSeconds = rows
            };
        }

        private static TotalType GetTotalType(TagReportTotalBy totalBy)
        {
            switch (totalBy)
            {
                // Total makes one column for the whole range.
                case TagReportTotalBy.None: return TotalType.Total;
                case TagReportTotalBy.Week: return TotalType.Week;
                case TagReportTotalBy.Month: return TotalType.Month;
                case TagReportTotalBy.Year: return TotalType.Year;
                // Day, and any undefined value, gives one column per day.
                default: return TotalType.Day;
            }
        }
    }
}
