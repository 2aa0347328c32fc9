/*
 * Builds SQL Server command text for an activity report store: single activities, their hourly
 * index rows, shared group and group-list records, and per-group time totals kept in tables picked
 * by time grouping and report group type. Every table name is formed from the Ar_ prefix. Most
 * methods return a string whose @-parameters the caller must bind, and list methods turn
 * caller-chosen parameter names into @name lists. The aggregating queries join one branch per
 * hour-table key with union all and then filter the combined rows by report, group, weekday and
 * hour of day. Date buckets, including week starts, are worked out in SQL by hour arithmetic from
 * 1900-01-01, using week templates the constructor builds once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;
using ActivityReportTables = Shared.Storage.Reporting.ActivityReport.Sql.ActivityReportTables;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.MsSql.Reporting.ActivityReport
{
    /// <summary>
    /// Keeps only the connection string, the table descriptions and the week templates, so every
    /// method returns new text from its arguments and the fixed prefix alone.
    /// </summary>
    public class MsSqlActivityReportDatabaseProvider: ISqlActivityReportDatabaseProvider
    {
        /// <summary>
        /// Placed in front of every table name built here and passed to ActivityReportTables.
        /// Because it is static, it is already set when the instance property initializers below
        /// run.
        /// </summary>
        public static readonly string TablePrefix = "Ar_";

        /// <summary>
        /// Read from app settings under ActivityReport for the Reporting database type. The
        /// constructor rejects null, so a built instance always has a value.
        /// </summary>
        public string ConnectionString { get; }
        /// <summary>
        /// Assigned in the constructor body, while the two tables below come from property
        /// initializers that run before that body.
        /// </summary>
        public DbTable ActivityTable { get; }
        public DbTable CommonGroupTable { get; } = ActivityReportTables.CommonGroupTable(TablePrefix);
        public DbTable CommonGroupListTable { get; } = ActivityReportTables.CommonGroupListTable(TablePrefix);

        /// <summary>
        /// Keyed by first day of week. Each value is a string.Format template: {0} takes an
        /// unclosed hours-since-1900 expression and {1} takes the day-start shift. GetDateSql fills
        /// it in for GroupByTime.Week.
        /// </summary>
        private readonly Dictionary<DayOfWeek, string> _weekSql;


        public MsSqlActivityReportDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            ConnectionString = appSettingsSnapshot.GetConnectionString("ActivityReport", DatabaseTypes.Reporting);

            // A null setting stops construction here, so a missing connection string surfaces when
            // the provider is built rather than at the first query.
            if (ConnectionString == null)
            {
                throw new InvalidOperationException(
                    "Sql Server connection string missing at activityReport.database.connectionString");
            }

            ActivityTable = ActivityReportTables.ActivityTable(TablePrefix);

            // Doubled braces survive interpolation as {0} and {1}. With integer division, the
            // offset ((7-d)/7*7+d-1)*24 equals ((d-1) mod 7) days: Monday (1) gives 0, Tuesday 24,
            // Saturday 120, and Sunday (0) gives (7-1)*24 = 144. The template subtracts the
            // offset, floors to whole 168-hour weeks, adds the offset back and counts from
            // 1900-01-01, which was a Monday, so each week starts on the chosen day. For Monday,
            // 200 hours with no shift gives 200/168*168 = 168, which is 1900-01-08.
            _weekSql = ArrayExtensions
                .Through(0, 7)
                .ToDictionary(d => (DayOfWeek) d,
                    d => $"dateadd(hh,({{0}} - {{1}}) - {((7-d)/7*7+d-1) * 24}) / 168 * 168 + {((7-d)/7*7+d-1) * 24},'1900-01-01')");
        }

        #region Activity methods

        /// <summary>
        /// Overwrites every editable column of the one activity matched by ReportId and ActivityId.
        /// SourceId is read by the select methods but is not written here.
        /// </summary>
        public string UpdateActivitySql()
        {
            return $"update {TablePrefix}Activity set Name = @Name, GroupId = @GroupId, CommonGroupId = @CommonGroupId, " +
                $"GroupListId = @GroupListId, CommonGroupListId = @CommongroupListId, IsActive = @IsActive, IsBillable= @IsBillable, StartLocalTime = @StartLocalTime, StartUtcTime = @StartUtcTime, " +
                $"EndLocalTime = @EndLocalTime, EndUtcTime = @EndUtcTime, Notes = @Notes, RelatedActivityId = @RelatedActivityId, " +
                $"CurrentChangeSequence = @CurrentChangeSequence," +
                $"CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other " +
                $"where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        /// <summary>
        /// Renames every activity of the report that shares the given group list and sets its
        /// billability, so it can change many rows, not just one activity.
        /// </summary>
        public string UpdateActivityNamesSql()
        {
            return $"update {TablePrefix}Activity set Name = @Name, IsBillable = @IsBillable where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        /// <summary>
        /// Points every activity of the report in the given group at a new CommonGroupId.
        /// </summary>
        public string UpdateActivityCommonGroupIdsSql()
        {
            return $"update {TablePrefix}Activity set CommonGroupId = @CommonGroupId where ReportId = @ReportId and GroupId = @GroupId";
        }

        /// <summary>
        /// Does the same as the group variant above, but matches on GroupListId and sets
        /// CommonGroupListId.
        /// </summary>
        public string UpdateActivityCommonGroupListIdsSql()
        {
            return $"update {TablePrefix}Activity set CommonGroupListId = @CommonGroupListId where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        public string DeleteActivitySql()
        {
            return $"delete from {TablePrefix}Activity where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        /// <summary>
        /// Passes the activity table and its ActivityId key column to the shared garbage helper.
        /// </summary>
        public string CollectActivityGarbageSql()
        {
            return MsSqlReportDatabaseProviderHelper.CollectTableGarbageSql($"{TablePrefix}Activity", "ActivityId");
        }

        /// <summary>
        /// Uses the same column list as the multi-row selects, for a single activity. It returns no
        /// row when the pair does not exist.
        /// </summary>
        public string GetActivitySql()
        {
            return $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, " +
                $"EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                $"CurrentChangeSequence, CurrentChangeRandomValue, Other from {TablePrefix}Activity " +
                $"where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, bool? orderAscending)
        {
            if (fromTime.HasValue && toTime.HasValue && toTime.Value.Subtract(fromTime.Value).Duration() <= TimeSpan.FromDays(10))
            {
                // distinct collapses an activity that spans several hours into one key before the
                // join back to Activity. Each report parameter name p becomes @p, so ["r0","r1"]
                // gives in (@r0, @r1). A null orderAscending adds no order by; true sorts by start
                // time, false by end time descending.
                return $"select a.ReportId, a.ActivityId, a.Name, a.GroupId, a.CommonGroupId, a.GroupListId, a.CommonGroupListId, a.IsActive, a.IsBillable, a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, " +
                       $"a.EndUtcTime, a.Notes, a.RelatedActivityId, a.SourceId, a.CurrentChangeSequence, a.CurrentChangeRandomValue, a.Other " +
                       $"from ( " +
                       $"    select distinct ReportId, ActivityId " +
                       $"    from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
                       $"    where ah.ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                       $"        and ah.Hour between @FromHour and @ToHour " +
                       $") ah " +
                       $"left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId " +
                       (orderAscending.HasValue
                           ? $"order by {(orderAscending.Value ? "StartLocalTime" : "EndLocalTime desc")}"
                           : string.Empty);
            }
            else
            {
                // An activity overlaps the range when it starts before @ToTime and ends after
                // @FromTime. Each bound is added only when present, so with neither bound every
                // activity of the listed reports is returned.
                return $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, " +
                       $"Notes, RelatedActivityId, SourceId, " +
                       $"CurrentChangeSequence, CurrentChangeRandomValue, Other from {TablePrefix}Activity with (index(IX_Ar_Activity_LocalTime))" +
                       $" where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                       (toTime.HasValue ? $"and StartLocalTime < @ToTime " : string.Empty) +
                       (fromTime.HasValue ? $"and EndLocalTime > @FromTime " : string.Empty) +
                       (orderAscending.HasValue
                           ? $"order by {(orderAscending.Value ? "StartLocalTime" : "EndLocalTime desc")}"
                           : string.Empty);
            }
        }

        /// <summary>
        /// Uses the same plan choice, parameter expansion and overlap rule as GetActivitiesSql, but
        /// returns only group, active-flag and time columns and never orders the rows.
        /// </summary>
        public string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime)
        {
            if (fromTime.HasValue && toTime.HasValue && toTime.Value.Subtract(fromTime.Value).Duration() <= TimeSpan.FromDays(10))
            {
                return $"select a.ReportId, a.GroupId, a.CommonGroupId, a.IsActive, a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, a.EndUtcTime " +
                       $"from ( " +
                       $"    select distinct ReportId, ActivityId " +
                       $"    from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
                       $"    where ah.ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                       $"        and ah.Hour between @FromHour and @ToHour " +
                       $") ah " +
                       $"left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId ";
            }
            else
            {
                return $"select ReportId, GroupId, CommonGroupId, IsActive, " +
                       $"StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime from {TablePrefix}Activity " +
                       $" where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                       (toTime.HasValue ? $"and StartLocalTime < @ToTime " : string.Empty) +
                       (fromTime.HasValue ? $"and EndLocalTime > @FromTime " : string.Empty);
            }
        }

        public string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters)
        {
            return $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, " +
                   $"EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                   $"CurrentChangeSequence, CurrentChangeRandomValue, Other from {TablePrefix}Activity " +
                   $" where ReportId = @ReportId " +
                   $"and ActivityId in ({string.Join(", ", activityIdParameters.Select(p => "@" + p))})";
        }

        /// <summary>
        /// Has the same shape as the by-id query, filtering on GroupId instead.
        /// </summary>
        public string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters)
        {
            return $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, " +
                   $"EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                   $"CurrentChangeSequence, CurrentChangeRandomValue, Other from {TablePrefix}Activity " +
                   $" where ReportId = @ReportId " +
                   $"and GroupId in ({string.Join(", ", groupIdParameters.Select(p => "@" + p))})";
        }

        /// <summary>
        /// Has the same shape as the by-id query, filtering on GroupListId instead.
        /// </summary>
        public string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters)
        {
            return $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, " +
                   $"EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                   $"CurrentChangeSequence, CurrentChangeRandomValue, Other from {TablePrefix}Activity " +
                   $" where ReportId = @ReportId " +
                   $"and GroupListId in ({string.Join(", ", groupListIdParameters.Select(p => "@" + p))})";
        }

        public string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime)
        {
            if (toTime.Subtract(fromTime).Duration() <= TimeSpan.FromDays(10))
            {
                return $"select a.ReportId, a.Name, a.GroupListId, a.IsActive, a.StartLocalTime, a.EndLocalTime " +
                       $"from ( " +
                       $"    select distinct ReportId, ActivityId " +
                       $"    from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
                       $"    where ah.ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                       $"        and ah.Hour between @FromHour and @ToHour " +
                       $") ah " +
                       $"left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId ";
            }
            else
            {
                return $"select ReportId, Name, GroupListId, IsActive, StartLocalTime, EndLocalTime " +
                       $"from {TablePrefix}Activity " +
                       $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                       $"and StartLocalTime < @ToTime and EndLocalTime > @FromTime";
            }
        }

        /// <summary>
        /// Returns, for each report, the earliest start and latest end local time. With onlyActive,
        /// only rows with IsActive = 1 count. A report with no matching rows yields no row at all
        /// because of the group by.
        /// </summary>
        public string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive)
        {
            return $"select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime " +
                   $"from {TablePrefix}Activity " +
                   $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                   (onlyActive ? "and IsActive = 1 " : string.Empty) +
                   $"group by ReportId";
        }

        /// <summary>
        /// A null commonIdParameters drops the group-list filter entirely. Otherwise inverse turns
        /// in into not in, so the span is taken over activities inside or outside the given common
        /// group lists.
        /// </summary>
        public string GetFirstLastActivitiesFromTagsSql(
            IEnumerable<string> reportIdParameters, IEnumerable<string> commonIdParameters, bool inverse)
        {
            string commonIdsClause = commonIdParameters == null
                ? string.Empty
                : $"and CommonGroupListId {(inverse ? "not " : "")} in ({string.Join(",", commonIdParameters.Select(p => "@" + p))}) ";

            return $"select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime " +
                   $"from {TablePrefix}Activity " +
                   $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                   commonIdsClause +
                   $"group by ReportId";
        }

        /// <summary>
        /// Max(CurrentChangeSequence) is taken per distinct ReportId, GroupListId, Name and Notes,
        /// so one group list shows up once for each name and notes pair stored with it.
        /// </summary>
        public string GetLatestGroupListSql(IEnumerable<string> reportIdParameters)
        {
            return $"select ReportId,GroupListId, Name, Notes, Max(CurrentChangeSequence) as LatestChange " +
                   $"from {TablePrefix}Activity " +
                   $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                   $"group by ReportId, GroupListId, Name, Notes";
        }

        /// <summary>
        /// Lists each group list id used by the report's activities once.
        /// </summary>
        public string GetUsedGroupListIdsSql()
        {
            return $"select distinct GroupListId from {TablePrefix}Activity " +
                   $" where ReportId = @ReportId ";
        }

        #endregion

        #region Activity time methods

        /// <summary>
        /// Describes the hourly activity index table that the short-range plans above read.
        /// </summary>
        public DbTable ActivityTimeTableByHour()
        {
            return ActivityReportTables.ActivityTimeTable(TablePrefix);
        }

        public string DeleteActivityTimeByHourSql(int? queryIndex)
        {
            return $"delete from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)} " +
                   $"where " +
                   $"ReportId = @ReportId{queryIndex} and " +
                   $"Hour = @Hour{queryIndex} and " +
                   $"ActivityId = @ActivityId{queryIndex}";
        }

        #endregion

        #region CommonGroup methods

        public string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters)
        {
            return $"select CommonId, KeyHash from {TablePrefix}CommonGroup " +
                   $"where ReportGroupType = @ReportGroupType and KeyHash in " +
                   $"({string.Join(",", keyHashParameters.Select(p => "@" + p))})";
        }

        /// <summary>
        /// Uses the same queryIndex suffix scheme as the hourly delete. [Key] is bracketed because
        /// KEY is a reserved word in T-SQL.
        /// </summary>
        public string UpdateCommonGroupSql(int? queryIndex)
        {
            return $"update {TablePrefix}CommonGroup set ReportGroupType = @ReportGroupType{queryIndex}, " +
                   $"KeyHash = @KeyHash{queryIndex}, " +
                   $"GroupType = @GroupType{queryIndex}, [Key] = @Key{queryIndex}, Name = @Name{queryIndex}, " +
                   $"Color = @Color{queryIndex}, " +
                   $"Icon16 = @Icon16{queryIndex}, Icon32 = @Icon32{queryIndex},IsBillable = @IsBillable{queryIndex}, UpperKey = @UpperKey{queryIndex} " +
                   $"where CommonId = @CommonId{queryIndex}";
        }

        /// <summary>
        /// Deletes common groups that no Ar_Group row references any more. The left join on
        /// ReportGroupType and KeyHash leaves gtg.ReportGroupType null exactly for the unmatched
        /// ones.
        /// </summary>
        public string ColllectCommonGroupGarbageSql()
        {
            return $"delete from {TablePrefix}CommonGroup where CommonId in " +
                   $"(select dg.CommonId from {TablePrefix}CommonGroup dg " +
                   $"left join {TablePrefix}Group gtg on dg.ReportGroupType = gtg.ReportGroupType and dg.KeyHash = gtg.KeyHash " +
                   $"where gtg.ReportGroupType is null)";
        }

        #endregion

        #region CommonGroupList methods

        /// <summary>
        /// Works like GetCommonGroupIdsSql, against the group-list table.
        /// </summary>
        public string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters)
        {
            return $"select CommonId, KeyHash from {TablePrefix}CommonGroupList " +
                   $"where ReportGroupType = @ReportGroupType and KeyHash in " +
                   $"({string.Join(",", keyHashParameters.Select(p => "@" + p))})";
        }

        /// <summary>
        /// Returns the CommonId assigned to each group list of one report.
        /// </summary>
        public string GetCommonGroupListIdMapSql()
        {
            return $"select CommonId, GroupListId from Ar_GroupList where ReportId = @ReportId ";
        }

        /// <summary>
        /// The count column has no name, so the reader must take it by position, as the second
        /// column.
        /// </summary>
        public string GetGroupListUsageCountSql()
        {
            return $"select GroupListId, count(*) " +
                $"from {TablePrefix}Activity " +
                $"where ReportId = @ReportId group by GroupListId";
        }

        /// <summary>
        /// For each common id of the report, returns the latest Hour and the summed TotalSeconds
        /// from the by-day tag-list table. Both aggregates have no name and must be read by
        /// position.
        /// </summary>
        public string GetCommonGroupListUsageTimeSummarySql()
        {
            return $"select CommonId, max(Hour), sum(TotalSeconds) from {TablePrefix}TagListByDay " +
                   $"where ReportId = @ReportId group by CommonId";
        }

        /// <summary>
        /// Unlike UpdateCommonGroupSql, it takes no queryIndex and writes neither GroupType nor the
        /// icons.
        /// </summary>
        public string UpdateCommonGroupListSql()
        {
            return $"update {TablePrefix}CommonGroupList set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, " +
                   $"[Key] = @Key, Name = @Name, Color = @Color, IsBillable = @IsBillable, UpperKey = @UpperKey where CommonId = @CommonId";
        }

        /// <summary>
        /// Does the same orphan cleanup as the common group collector, matched against
        /// Ar_GroupList.
        /// </summary>
        public string CollectCommonGroupListGarbageSql()
        {
            return $"delete from {TablePrefix}CommonGroupList where CommonId in " +
                   $"(select dgl.CommonId from {TablePrefix}CommonGroupList dgl " +
                   $"left join {TablePrefix}GroupList gtgl on dgl.ReportGroupType = gtgl.ReportGroupType and dgl.KeyHash = gtgl.KeyHash " +
                   $"where gtgl.ReportGroupType is null)";
        }

        #endregion

        #region GroupTime methods

        /// <summary>
        /// Describes the table for one pair of time rule and report group type. The same pair picks
        /// the table name in the methods below.
        /// </summary>
        public DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return ActivityReportTables.GroupTimeTable(TablePrefix, timeTableRule, reportGroupType);
        }

        public string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
        {
            return $"select Hour, CommonId, TotalSeconds{GetDayOfWeekColumn(timeTableRule)} " +
                   $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                   $"where ReportId = @ReportId {GetDayOfWeekCondition(timeTableRule, "@")} " +
                   $"and Hour in ({string.Join(",", hourParameters.Select(p => "@" + p))})";
        }

        public string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return $"select gto.Hour, gto.TotalSeconds, gtn.TotalSeconds{GetDayOfWeekColumn(timeTableRule, "gto.")} " +
                   $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gto " +
                   $"join {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gtn " +
                   $"on gto.ReportId = gtn.ReportId and gto.Hour = gtn.Hour {GetDayOfWeekCondition(timeTableRule, "gto.", "gtn.")} " +
                   $"where gto.ReportId = @ReportId and gto.CommonId = @OldCommonId and gtn.CommonId = @NewCommonId";
        }

        /// <summary>
        /// Unlike the other builders, it writes every value into the text as a literal instead of a
        /// parameter. The hour is formatted as yyyy-MM-ddTHH:mm:ss with the invariant culture, so
        /// the literal does not depend on the machine's culture. A non-null dayOfWeek adds 'and
        /// DayOfWeek = n'; null leaves the weekday open.
        /// </summary>
        public DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int totalSeconds, int reportId, DateTime hour, int? dayOfWeek, int commonId)
        {
            return DbQuery.Create($"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} set TotalSeconds = {totalSeconds} " +
                                  $"where ReportId = {reportId} and  " +
                                  $"Hour = '{hour.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)}' {GetDayOfWeekCondition(dayOfWeek)} and " +
                                  $"CommonId = {commonId}");
        }

        public string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int? queryIndex)
        {
            return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                   $"where ReportId = @ReportId{queryIndex} and " +
                   $"Hour = @Hour{queryIndex} {GetDayOfWeekCondition(timeTableRule, "@", columnPostfix1: queryIndex?.ToString())} and " +
                   $"CommonId = @CommonId{queryIndex}";
        }

        /// <summary>
        /// Removes every time row of one common id in the report, across all hours.
        /// </summary>
        public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                $"where ReportId = @ReportId and CommonId = @CommonId";
        }

        public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
        {
            return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                $"where ReportId = @ReportId and Hour in ({string.Join(",", hourParameters.Select(p => "@" + p))}) " +
                   $"{GetDayOfWeekCondition(timeTableRule, "@")} and CommonId = @CommonId";
        }

        public string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType)
        {
            return $"insert into {GetGroupTimeTableName(timeTableRule.TimeGrouping, newReportGroupType)}" +
                   $"(ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, CommonId, TotalSeconds)" +
                   $"select ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, @NewCommonId, TotalSeconds " +
                   $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, oldReportGroupType)} " +
                   $"where ReportId = @ReportId and CommonId = @OldCommonId";
        }

        public string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return $"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                $"set CommonId = @NewCommonId where ReportId = @ReportId and CommonId = @OldCommonId";
        }

        /// <summary>
        /// Gives Hour as the column name to the shared garbage helper.
        /// </summary>
        public string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return MsSqlReportDatabaseProviderHelper.CollectTableGarbageSql(
                GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType), "Hour");
        }

        #endregion

        public string GetCommonGroupListSql(IEnumerable<string> keyStartParameters)
        {
            return $"select CommonId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable from {TablePrefix}CommonGroupList " +
                   $"where ReportGroupType = @ReportGroupType and ({string.Join(" or ", keyStartParameters.Select(p => $"UpperKey like @{p}"))})";
        }

        /// <summary>
        /// Writes the integer ids straight into the in list, so [3, 9] gives in (3, 9).
        /// </summary>
        public string GetCommonGroupListSql(IEnumerable<int> commonIds)
        {
            return $"select CommonId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable from {TablePrefix}CommonGroupList " +
                   $"where CommonId in ({string.Join(", ", commonIds)})";
        }

        /// <summary>
        /// Builds one select per hour-table key over the Ar_TagListBy table named after that key's
        /// time grouping and joins them with union all. It then sums seconds per CommonId plus the
        /// optional grouping column. Unlike the group-time queries further down, the hour,
        /// hour-of-day and weekday filters go inside every branch, while report and common id
        /// filters apply to the combined rows.
        /// </summary>
        public string GetQueryTimesSql(int[] reportIds, string selectColumn, string groupByColumn,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, int[] commonIds,
            int[] hoursOfDay, DayOfWeek[] daysOfWeek, int shiftDayStart)
        {
            StringBuilder sb = new StringBuilder();
            
            // groupByFullSql appears in both the outer select and the group by, so groupByColumn
            // must name a column the inner selects produce, through selectColumn.
            var groupByFullSql = string.IsNullOrEmpty(groupByColumn) ? "CommonId" : "CommonId, " + groupByColumn;
            sb.AppendLine($"select sum(TotalSeconds) TotalSeconds, {groupByFullSql}");
            sb.AppendLine($"from (");

            bool first = true;
            foreach (var hourOperations in hourQueryByTable)
            {
                // union all is written before every branch except the first, so N keys give N-1
                // separators.
                if (first) first = false; else sb.AppendLine("union all");
                // HourSign is placed directly before TotalSeconds, so a minus sign there makes
                // that table's rows count against the outer sum.
                sb.AppendLine($"select ReportId, CommonId, {hourOperations.Key.HourSign}TotalSeconds");
                // Appended without a newline; the next line begins with a space, which keeps the
                // column and the from keyword apart.
                if (!string.IsNullOrEmpty(selectColumn)) sb.Append($", {selectColumn}");
                sb.AppendLine($" from {$"{TablePrefix}TagListBy{hourOperations.Key.TimeGrouping}"} where ");

                // Null entries (no hour-of-day or weekday filter) are dropped, and the rest are
                // parenthesized and joined with and, as in '(hour terms) and ((datepart(HOUR,
                // Hour)) in (9,10))'.
                var list = new[]
                {
                    HourConditionBuilder.GetHourConditions(hourOperations.Value, false),
                    GetHourOfDaySql(hoursOfDay),
                    GetDayOfWeekSql(daysOfWeek, shiftDayStart)
                };
                sb.AppendLine(string.Join(" and ", list
                    .Where(f => f != null).Select(f => $"({f})")));
            }
            
            sb.AppendLine($") t where ReportId in ({string.Join(",", reportIds)})");
            // A null commonIds array means all common ids.
            if(commonIds != null) sb.AppendLine($" and CommonId in ({string.Join(",", commonIds)})");
            sb.AppendLine($"group by {groupByFullSql}");

            return sb.ToString();
        }

        /// <summary>
        /// Moves the hour back by the day-start offset before reading the hour, so with
        /// shiftDayStart 6 a 07:00 row gives 1. The column is aliased Date.
        /// </summary>
        public string GetHourOfDayColumnSql(int shiftDayStart)
        {
            return $"datepart(HOUR, dateAdd(hh,{-shiftDayStart}, Hour)) Date";
        }

        /// <summary>
        /// Null means no restriction and is returned as null, so the callers' null filtering drops
        /// it. The hour is read from the stored Hour without the day-start shift.
        /// </summary>
        public string GetHourOfDaySql(int[] hoursOfDay)
        {
            if (hoursOfDay == null) return null;

            return $"(datepart(HOUR, Hour)) in ({string.Join(",", hoursOfDay)})";
        }

        /// <summary>
        /// Expands to '(((hours since 1900-01-01 + the fixed constant) - shift) / 24 + 1) % 7' and
        /// compares the result with the DayOfWeek integers, Sunday 0 to Saturday 6. The parenthesis
        /// left open by GetDateTotalHoursSql is closed here after the shift is subtracted.
        /// </summary>
        public string GetDayOfWeekSql(DayOfWeek[] daysOfWeek, int shiftDayStart)
        {
            if (daysOfWeek == null) return null;

            return $"({GetDateTotalHoursSql("Hour")} - {shiftDayStart}) / 24 + 1) % 7 in ({string.Join(",", daysOfWeek.Cast<int>())})";
        }

        /// <summary>
        /// Returns text with one more opening than closing parenthesis, so every caller must close
        /// it, as GetDayOfWeekSql does.
        /// </summary>
        private string GetDateTotalHoursSql(string hourColumn)
        {
            return $"((datediff(hh, '1900-01-01', {hourColumn})+16646280)";
        }

        /// <summary>
        /// Returns an expression that maps an hour column to the start of its day, week, month or
        /// year after moving it back shiftDayStart hours. Rows before the shifted day start
        /// therefore fall into the previous bucket.
        /// </summary>
        public string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart)
        {
            switch (dateType)
            {
                case GroupByTime.Day:
                    // With shiftDayStart 4, a 02:00 row moves to 22:00 of the day before, and the
                    // datediff/dateadd pair from day 0 truncates it to that day's midnight.
                    return $"dateadd(dd, 0, datediff(dd, 0, dateadd(hh,{-shiftDayStart},{hourColumn})))";
                case GroupByTime.Week:
                    // The week template receives the unclosed datediff text as {0} and the shift
                    // as {1}; the template itself supplies the closing parenthesis.
                    return string.Format(
                        _weekSql[firstDayOfWeek],
                        $"(datediff(hh, '1900-01-01', {hourColumn})",
                        shiftDayStart);
                case GroupByTime.Month:
                    // Month and year use the same shift and truncate by counting whole months or
                    // years from date 0.
                    return $"dateadd(month, DATEDIFF(month, 0, dateadd(hh,{-shiftDayStart},{hourColumn})), 0)";
                case GroupByTime.Year:
                    return $"dateadd(year, datediff(yyyy, 0, dateadd(hh,{-shiftDayStart},{hourColumn})), 0)";
                default:
                    // Rejects any other GroupByTime value.
                    throw new ArgumentOutOfRangeException(nameof(dateType));
            }
        }

        /// <summary>
        /// Writes the key hashes as quoted literals with each single quote doubled and the group
        /// type as a number, so the statement needs no parameters.
        /// </summary>
        public string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType)
        {
            return $"select CommonId, ReportGroupType, KeyHash, GroupType, [Key], Name, Color, Icon16, Icon32, IsBillable from {TablePrefix}CommonGroup " +
                $"where KeyHash in ({string.Join(", ", keyHashBatch.Select(h => $"'{h?.Replace("'", "''")}'"))}) " +
                   $"and ReportGroupType = {reportGroupType}";
        }

        /// <summary>
        /// Sums all seconds over the union of per-key branches of one group type's time tables. The
        /// bigint cast makes the sum add up in bigint rather than int. The report, weekday and
        /// hour-of-day filters are applied after the union by GetQueryFilters.
        /// </summary>
        public string GetTotalHoursSql(int[] reportIds, byte reportGroupType, 
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, 
            int shiftDayStart)
        {
            var sb = new StringBuilder();

            sb.AppendLine("select sum(cast(TotalSeconds as bigint)) TotalSeconds from (");

            bool first = true;
            foreach (var hourOperations in hourQueryByTable)
            {
                if (first) first = false; else sb.AppendLine("union all");

                sb.AppendLine($"select ReportId, Hour, {hourOperations.Key.HourSign}TotalSeconds");
                sb.AppendLine($"from {GetGroupTimeTableName(hourOperations.Key.TimeGrouping, reportGroupType)}");
                // Builds the hour conditions with true, unlike GetQueryTimesSql, and writes them
                // right after the from line of the branch.
                sb.AppendLine(HourConditionBuilder.GetHourConditions(hourOperations.Value, true));
            }

            sb.AppendLine(") t where ");
            sb.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, shiftDayStart));

            return sb.ToString();
        }

        /// <summary>
        /// Uses the same union and filters as GetTotalHoursSql, grouped per CommonId and sorted by
        /// total descending. A maxResultCount of 5 returns the five largest groups; null returns
        /// them all.
        /// </summary>
        public string GetTopGroupsSql(int[] reportIds, byte reportGroupType, int? maxResultCount, 
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, 
            int shiftDayStart)
        {
            var sb = new StringBuilder();

            sb.Append("select ");
            if (maxResultCount.HasValue)
            {
                sb.Append($"top {maxResultCount} ");
            }

            sb.Append("CommonId, sum(cast(TotalSeconds as bigint)) TotalSeconds from (");

            bool first = true;
            foreach (var hourOperations in hourQueryByTable)
            {
                if (first) first = false; else sb.AppendLine("union all");

                sb.AppendLine($"select ReportId, Hour, CommonId, {hourOperations.Key.HourSign}TotalSeconds");
                sb.AppendLine($"from {GetGroupTimeTableName(hourOperations.Key.TimeGrouping, reportGroupType)}");
                sb.AppendLine(HourConditionBuilder.GetHourConditions(hourOperations.Value, true));
            }

            sb.AppendLine(") t where ");
            sb.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, shiftDayStart));
            sb.AppendLine("group by CommonId");
            sb.AppendLine("order by TotalSeconds desc");

            return sb.ToString();
        }

        /// <summary>
        /// The report filter is always present; the weekday and hour-of-day terms are dropped when
        /// their arrays are null. For example, reportIds [1,2] with hoursOfDay [9] give '(ReportId
        /// in (1,2)) and ((datepart(HOUR, Hour)) in (9))'.
        /// </summary>
        private string GetQueryFilters(
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int[] reportIds, int shiftDayStart)
        {
            string[] list = 
            {
                $"ReportId in ({string.Join(",", reportIds)})",
                GetDayOfWeekSql(daysOfWeek, shiftDayStart),
                GetHourOfDaySql(hoursOfDay),
            };

            return string.Join(" and ", list.Where(f => f != null).Select(f => $"({f})"));
        }

        /// <summary>
        /// Writes the integer ids straight into the in list, with no parameters.
        /// </summary>
        public string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds)
        {
            return $"select CommonId, ReportGroupType, KeyHash, GroupType, [Key], Name, Color, Icon16, Icon32, IsBillable from {TablePrefix}CommonGroup " +
                   $"where CommonId in ({string.Join(", ", commonIds)})";
        }

        /// <summary>
        /// Sends every group-time table name through ActivityReportTables with this provider's
        /// prefix.
        /// </summary>
        private string GetGroupTimeTableName(ActivityReportTimeGrouping timeGrouping, byte reportGroupType)
        {
            return ActivityReportTables.GetGroupTimeTableName(TablePrefix, timeGrouping, reportGroupType);
        }

        /// <summary>
        /// Builds one clause per group type, joined with or. Because and binds tighter than or,
        /// {1:[a,b], 2:[c]} becomes "ReportGroupType = 1 and KeyHash in ('a','b') or
        /// ReportGroupType = 2 and KeyHash in ('c')". Hashes are quoted with inner quotes doubled.
        /// </summary>
        public string GetGroupReportCommonGroupSql(
            Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            var sb = new StringBuilder();

            sb.AppendLine($"select CommonId, ReportGroupType, KeyHash from {TablePrefix}CommonGroup ");
            sb.AppendLine($"where {string.Join(" or ", keyHashesByGroupType.Select(
                x => $"ReportGroupType = {x.Key} and KeyHash in ({string.Join(",", x.Value.Select(kh => $"'{kh?.Replace("'", "''")}'"))})"))}");

            return sb.ToString();
        }

        /// <summary>
        /// Works like GetGroupReportCommonGroupSql against the group-list table, with the same
        /// quoting and or-joined clauses.
        /// </summary>
        public string GetGroupReportCommonGroupListSql(
            Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            var sb = new StringBuilder();

            sb.AppendLine($"select CommonId, ReportGroupType, KeyHash from {TablePrefix}CommonGroupList ");
            sb.AppendLine($"where {string.Join(" or ", keyHashesByGroupType.Select(
                x => $"ReportGroupType = {x.Key} and KeyHash in ({string.Join(",", x.Value.Select(kh => $"'{kh?.Replace("'", "''")}'"))})"))}");

            return sb.ToString();
        }

        /// <summary>
        /// Returns per-report totals over the same union as GetTotalHoursSql, with an optional
        /// CommonId filter where null commonIds means every group. The weekday and hour-of-day
        /// terms are dropped when their arrays are null.
        /// </summary>
        public string GetTotalSecondsByReportIdsSql(
            IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter,
            DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            var sb = new StringBuilder();

            sb.AppendLine("select ReportId, sum(TotalSeconds) TotalSeconds");
            sb.AppendLine("from (");
            bool first = true;
            foreach (var hourOperations in hourQueryByTable)
            {
                if (first) first = false;
                else sb.AppendLine("union all");

                sb.AppendLine($"select ReportId, Hour, CommonId, {hourOperations.Key.HourSign}TotalSeconds");
                sb.AppendLine($"from {GetGroupTimeTableName(hourOperations.Key.TimeGrouping, reportGroupType)}");
                sb.AppendLine(HourConditionBuilder.GetHourConditions(hourOperations.Value, true));
            }

            sb.AppendLine(") t where ");
            var list = new[]
            {
                $"ReportId in ({string.Join(",", reportIds)})",
                commonIds == null ? null : $"CommonId in ({string.Join(",", commonIds)})",
                GetDayOfWeekSql(daysOfWeek, shiftDayStart),
                GetHourOfDaySql(hoursOfDay),
            };
            sb.AppendLine(string.Join(" and ", list
                .Where(f => f != null).Select(f => $"({f})")));
            
            sb.AppendLine("group by ReportId");

            return sb.ToString();
        }

        /// <summary>
        /// Returns totals per report and stored hour. Unlike the by-report variant, it applies no
        /// weekday or hour-of-day filter.
        /// </summary>
        public string GetTotalSecondsByReportHourSql(
            IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, 
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable)
        {
            var sb = new StringBuilder();

            sb.AppendLine("select ReportId, Hour, sum(TotalSeconds) TotalSeconds");
            sb.AppendLine("from (");
            bool first = true;
            foreach (var hourOperations in hourQueryByTable)
            {
                if (first) first = false;
                else sb.AppendLine("union all");

                sb.AppendLine($"select ReportId, Hour, CommonId, {hourOperations.Key.HourSign}TotalSeconds");
                sb.AppendLine($"from {GetGroupTimeTableName(hourOperations.Key.TimeGrouping, reportGroupType)}");
                sb.AppendLine(HourConditionBuilder.GetHourConditions(hourOperations.Value, true));
            }

            sb.AppendLine(") t where ");
            var list = new[]
            {
                $"ReportId in ({string.Join(",", reportIds)})",
                commonIds == null ? null : $"CommonId in ({string.Join(",", commonIds)})"
            };
            sb.AppendLine(string.Join(" and ", list
                .Where(f => f != null).Select(f => $"({f})")));
            
            sb.AppendLine("group by ReportId, Hour");

            return sb.ToString();
        }

        /// <summary>
        /// Each branch computes a Day bucket with GetDateSql (day, week, month or year, following
        /// firstDayOfWeek and shiftDayStart), and the outer query sums per CommonId and bucket.
        /// Only the report, common id and hour-of-day filters apply. Hour is carried through the
        /// branches so the hour-of-day filter can read it.
        /// </summary>
        public string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds, IEnumerable<int> commonIds,
            byte reportGroupType, Dictionary<TableHourQueryKey,
                Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, GroupByTime dateType, DayOfWeek firstDayOfWeek, 
            int[] hoursOfDay, int shiftDayStart)
        {
            var sb = new StringBuilder();

            sb.AppendLine("select CommonId, Day, sum(TotalSeconds) TotalSeconds");
            sb.AppendLine("from (");
            bool first = true;
            foreach (var hourOperations in hourQueryByTable)
            {
                if (first) first = false;
                else sb.AppendLine("union all");

                sb.AppendLine($"select ReportId, CommonId, {GetDateSql("Hour", dateType, firstDayOfWeek, shiftDayStart)} Day, {hourOperations.Key.HourSign}TotalSeconds, Hour");
                sb.AppendLine($"from {GetGroupTimeTableName(hourOperations.Key.TimeGrouping, reportGroupType)}");
                sb.AppendLine(HourConditionBuilder.GetHourConditions(hourOperations.Value, true));
            }

            sb.AppendLine(") t where ");

            var list = new[]
            {
                $"ReportId in ({string.Join(",", reportIds)})",
                commonIds == null ? null : $"CommonId in ({string.Join(",", commonIds)})",
                GetHourOfDaySql(hoursOfDay),
            };
            sb.AppendLine(string.Join(" and ", list
                .Where(f => f != null).Select(f => $"({f})")));
            
            sb.AppendLine("group by CommonId, Day");

            return sb.ToString();
        }

        #region Private members

        /// <summary>
        /// Returns ', DayOfWeek', with an optional alias prefix such as 'gto.', when the rule's
        /// tables have that column, and nothing otherwise. Select and insert lists thus keep one
        /// shape per rule.
        /// </summary>
        private string GetDayOfWeekColumn(
            ActivityReportTimeTableRule timeTableRule, string columnPrefix = "")
        {
            if (!timeTableRule.ContainsDayOfWeekColumn) return "";

            return $", {columnPrefix}DayOfWeek";
        }

        /// <summary>
        /// Builds 'and {prefix1}DayOfWeek{postfix1} = {prefix2}DayOfWeek'. With '@' as prefix1 it
        /// compares a parameter with the column; with 'gto.' and 'gtn.' it joins the two aliases.
        /// </summary>
        private string GetDayOfWeekCondition(ActivityReportTimeTableRule timeTableRule,
            string columnPrefix1, string columnPrefix2 = "", string columnPostfix1 = "")
        {
            if (!timeTableRule.ContainsDayOfWeekColumn) return "";

            return $"and {columnPrefix1}DayOfWeek{columnPostfix1} = {columnPrefix2}DayOfWeek";
        }

        /// <summary>
        /// Literal form used by UpdateGroupTimeQuery; null adds no weekday condition.
        /// </summary>
        private string GetDayOfWeekCondition(int? dayOfWeek)
        {
            if (dayOfWeek != null) return $"and DayOfWeek = {dayOfWeek}";

            return "";
        }

        #endregion
    }
}
