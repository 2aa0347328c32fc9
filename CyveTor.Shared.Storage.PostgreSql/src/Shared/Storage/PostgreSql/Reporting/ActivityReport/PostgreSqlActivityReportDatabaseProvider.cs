/*
 * Builds PostgreSQL statement text for the activity report store. It covers the prefixed Activity
 * table, the hourly activity index, the CommonGroup and CommonGroupList lookup tables and the
 * per-grouping time tables. Nearly every method only returns SQL: callers pass parameter names
 * without "@", the method adds the prefix, and callers bind the values and run the command
 * themselves. Time queries are built as a union all over one or more time tables, one per
 * TableHourQueryKey entry, then filtered and aggregated in an outer query. Shared helpers supply
 * the day-of-week, hour-of-day and date-bucket expressions. The only state is the connection
 * string, the table descriptors and one precomputed week-bucket template per first day of week.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport
{
    public class PostgreSqlActivityReportDatabaseProvider : ISqlActivityReportDatabaseProvider
    {
        /// <summary>
        /// Put in front of every table name this class emits. It is static, so the property
        /// initializers below can read it before the constructor body runs.
        /// </summary>
        public static readonly string TablePrefix = "Ar_";
        /// <summary>
        /// Read once in the constructor. A null value stops construction.
        /// </summary>
        public string ConnectionString { get; private set; }

        /// <summary>
        /// Assigned in the constructor rather than by an initializer, but built from the same
        /// prefix as the two tables below.
        /// </summary>
        public DbTable ActivityTable { get; private set; }
        public DbTable CommonGroupTable { get; private set; } = ActivityReportTables.CommonGroupTable(TablePrefix);
        public DbTable CommonGroupListTable { get; private set; } = ActivityReportTables.CommonGroupListTable(TablePrefix);

        /// <summary>
        /// One SQL template per first day of the week, used by GetDateSql for weekly buckets. Each
        /// template holds {0} for an hour count since 1900-01-01 and {1} for the day-start shift.
        /// </summary>
        private readonly Dictionary<DayOfWeek, string> _weekSql;

        public PostgreSqlActivityReportDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            ConnectionString = appSettingsSnapshot.GetConnectionString("ActivityReport", DatabaseTypes.Reporting);
            // Only null is rejected here; an empty string passes this check.
            if (ConnectionString == null)
                throw new InvalidOperationException("Sql Server connection string missing at activityReport.database.connectionString");

            ActivityTable = ActivityReportTables.ActivityTable(TablePrefix);
            // Uses integer division, with offset = ((7 - d) / 7 * 7 + (d - 1)) * 24. That gives
            // Monday (1) → 0, Tuesday (2) → 24, Saturday (6) → 120 and Sunday (0) → (1*7 - 1) * 24
            // = 144, the hours from 1900-01-01 (a Monday) to that weekday. The doubled braces
            // survive the inner FormatWith as {0} and {1}, producing ('1900-01-01'::date +
            // interval '1 hour' *((({0} - {1}) - off) / 168 * 168 + off)). Example: hour 200,
            // shift 0, Sunday gives (200 - 144) / 168 = 0, then 0 + 144 hours → 1900-01-07.
            _weekSql = 0.Through(7).ToDictionary(d => (DayOfWeek)d, d => "('1900-01-01'::date + interval '1 hour' *({0})".FormatWith("(({{0}} - {{1}}) - {0}) / 168 * 168 + {0})".FormatWith((((7 - d) / 7 * 7 + (d - 1)) * 24).ToString())));
        }

        public string UpdateActivitySql()
        {
            // Rewrites every mutable column of one activity keyed by ReportId and ActivityId.
            // SourceId is not in the set list, so it keeps its stored value.
            const string sql = "update {0}Activity set Name = @Name, GroupId = @GroupId, CommonGroupId = @CommonGroupId, " +
                                             "GroupListId = @GroupListId, CommonGroupListId = @CommongroupListId, IsActive = @IsActive, IsBillable= @IsBillable, " +
                                             "StartLocalTime = @StartLocalTime, StartUtcTime = @StartUtcTime, EndLocalTime = @EndLocalTime, EndUtcTime = @EndUtcTime, " +
                                             "Notes = @Notes, RelatedActivityId = @RelatedActivityId, " +
                                             "CurrentChangeSequence = @CurrentChangeSequence," +
                                             "CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other where " +
                                             "ReportId = @ReportId and ActivityId = @ActivityId";
            return String.Format(sql, TablePrefix);
        }

        public string UpdateActivityNamesSql()
        {
            // Applies one Name and IsBillable value to every activity of the report that shares
            // the GroupListId, not just to a single row.
            const string sql = "update {0}Activity set Name = @Name, IsBillable = @IsBillable where " +
                                 "ReportId = @ReportId and GroupListId = @GroupListId";

            return String.Format(sql, TablePrefix);
        }

        public string UpdateActivityCommonGroupIdsSql()
        {
            // Re-points every activity of one group in one report to a new CommonGroupId in a
            // single statement.
            const string sql = "update {0}Activity set CommonGroupId = @CommonGroupId where " +
                                "ReportId = @ReportId and GroupId = @GroupId";

            return String.Format(sql, TablePrefix);
        }

        public string UpdateActivityCommonGroupListIdsSql()
        {
            // Same as the group variant, but keyed by GroupListId and setting CommonGroupListId.
            const string sql = "update {0}Activity set CommonGroupListId = @CommonGroupListId where " +
                                "ReportId = @ReportId and GroupListId = @GroupListId";

            return String.Format(sql, TablePrefix);
        }

        public string DeleteActivitySql()
        {
            // Removes only the Activity row. Its rows in the hourly activity time table are not
            // touched here; DeleteActivityTimeByHourSql builds that delete.
            const string sql = "delete from {0}Activity where " +
                               "ReportId = @ReportId and ActivityId = @ActivityId";

            return String.Format(sql, TablePrefix);
        }

        public string CollectActivityGarbageSql()
        {
            // The shared helper builds the statement from the prefixed Activity table name, with
            // ActivityId passed as the column.
            return PostgreSqlReportDatabaseProviderHelper.CollectTableGarbageSql("{0}Activity".FormatWith(TablePrefix), "ActivityId");
        }

        public string GetActivitySql()
        {
            // The column list and order match the multi-row readers below and both branches of
            // GetActivitiesSql.
            const string sql = "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, " +
                                "StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                                "CurrentChangeSequence, CurrentChangeRandomValue, Other from {0}Activity " +
                                "where ReportId = @ReportId and ActivityId = @ActivityId";

            return String.Format(sql, TablePrefix);
        }

        public string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, bool? orderAscending)
        {
            // Example: bounds 3 days apart take the index branch. Bounds 11 days apart, or a null
            // bound, take the overlap branch.
            if (fromTime.HasValue && toTime.HasValue && (toTime.Value.Subtract(fromTime.Value).Duration() <= TimeSpan.FromDays(10)))
            {
                var sql = "select a.ReportId, a.ActivityId, a.Name, a.GroupId, a.CommonGroupId, a.GroupListId, a.CommonGroupListId, a.IsActive, a.IsBillable, a.StartLocalTime, " +
                                              "a.StartUtcTime, a.EndLocalTime, a.EndUtcTime, a.Notes, a.RelatedActivityId, a.SourceId, a.CurrentChangeSequence, a.CurrentChangeRandomValue, a.Other from " +
                                    "(     select distinct ReportId, ActivityId " +
                                            "    from {1} ah " +
                                            "    where ah.ReportId in ({2}) " +
                                            "        and ah.Hour between @FromHour and @ToHour ) ah " +
                                            "left join {0}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId " +
                                            (orderAscending.HasValue ? "order by {0}".FormatWith(orderAscending.Value ? "StartLocalTime" : "EndLocalTime desc") : string.Empty);

                // {0} is the prefix, {1} the activity time table name, {2} the list "@a, @b". An
                // empty list renders "in ()", which PostgreSQL rejects.
                return String.Format(sql, TablePrefix, ActivityReportTables.GetActivityTimeTableName(TablePrefix), string.Join(", ", reportIdParameters.Select(p => "@" + p)));

            }
            else
            {
                var sql = "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, " +
                                "StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                                "CurrentChangeSequence, CurrentChangeRandomValue, Other from {0}Activity " +
                                      " where ReportId in ({1}) " +
                                      (toTime.HasValue ? "and StartLocalTime < @ToTime " : string.Empty) +
                                      (fromTime.HasValue ? "and EndLocalTime > @FromTime " : string.Empty) +
                                      (orderAscending.HasValue ? "order by {0}".FormatWith(orderAscending.Value ? "StartLocalTime" : "EndLocalTime desc") : string.Empty);

                return String.Format(sql, TablePrefix, string.Join(", ", reportIdParameters.Select(p => "@" + p)));
            }
        }

        public string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters)
        {
            const string sql = "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, " +
                                "StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                                "CurrentChangeSequence, CurrentChangeRandomValue, Other from {0}Activity " +
                                    " where ReportId = @ReportId " +
                                    "and ActivityId in ({1})";

            return String.Format(sql, TablePrefix, string.Join(", ", activityIdParameters.Select(p => "@" + p)));
        }

        /// <summary>
        /// Same shape as GetActivitiesByIdsSql, filtered by GroupId instead of ActivityId.
        /// </summary>
        public string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters)
        {
            const string sql = "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, " +
                                "StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                                "CurrentChangeSequence, CurrentChangeRandomValue, Other from {0}Activity " +
                                    " where ReportId = @ReportId " +
                                    "and GroupId in ({1})";

            return String.Format(sql, TablePrefix, string.Join(", ", groupIdParameters.Select(p => "@" + p)));
        }

        /// <summary>
        /// Same shape, filtered by GroupListId.
        /// </summary>
        public string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters)
        {
            const string sql = "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, " +
                                "StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                                "CurrentChangeSequence, CurrentChangeRandomValue, Other from {0}Activity " +
                                   " where ReportId = @ReportId " +
                                   "and GroupListId in ({1})";

            return String.Format(sql, TablePrefix, string.Join(", ", groupListIdParameters.Select(p => "@" + p)));
        }

        public string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime)
        {
            // Same 10-day rule as GetActivitiesSql, but both bounds are required, so only their
            // distance decides the branch. Both branches return only six columns.
            if (toTime.Subtract(fromTime).Duration() <= TimeSpan.FromDays(10))
            {
                const string sql = "select a.ReportId, a.Name, a.GroupListId, a.IsActive, a.StartLocalTime, a.EndLocalTime from " +
                                    "(     select distinct ReportId, ActivityId " +
                                            "    from {1} ah " +
                                            "    where ah.ReportId in ({2}) " +
                                            "        and ah.Hour between @FromHour and @ToHour ) ah " +
                                            "left join {0}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId ";

                return String.Format(sql, TablePrefix, ActivityReportTables.GetActivityTimeTableName(TablePrefix), string.Join(", ", reportIdParameters.Select(p => "@" + p)));

            }
            else
            {
                // Inclusion follows the same strict overlap rule as the other scan branches.
                const string sql = @"select ReportId, Name, GroupListId, IsActive, StartLocalTime, EndLocalTime " +
                                     "from {0}Activity " +
                                     "where ReportId in ({1}) " +
                                     "and StartLocalTime < @ToTime and EndLocalTime > @FromTime";

                return String.Format(sql, TablePrefix, string.Join(", ", reportIdParameters.Select(p => "@" + p)));
            }
        }

        public string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime)
        {
            // Same branch choice and parameter pairs as GetActivitiesSql. The projection keeps the
            // group ids, the active flag and all four timestamps, with no ordering.
            if (fromTime.HasValue && toTime.HasValue && (toTime.Value.Subtract(fromTime.Value).Duration() <= TimeSpan.FromDays(10)))
            {
                const string sql = "select a.ReportId, a.GroupId, a.CommonGroupId, a.IsActive, a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, a.EndUtcTime from " +
                                    "(     select distinct ReportId, ActivityId " +
                                            "    from {1} ah " +
                                            "    where ah.ReportId in ({2}) " +
                                            "        and ah.Hour between @FromHour and @ToHour ) ah " +
                                            "left join {0}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId ";

                return String.Format(sql, TablePrefix, ActivityReportTables.GetActivityTimeTableName(TablePrefix), string.Join(", ", reportIdParameters.Select(p => "@" + p)));

            }
            else
            {
                var sql = @"select ReportId, GroupId, CommonGroupId, IsActive, " +
                                     "StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime from {0}Activity " +
                                     " where ReportId in ({1}) " +
                                     (toTime.HasValue ? "and StartLocalTime < @ToTime " : string.Empty) +
                                     (fromTime.HasValue ? "and EndLocalTime > @FromTime " : string.Empty);

                return String.Format(sql, TablePrefix, string.Join(", ", reportIdParameters.Select(p => "@" + p)));
            }
        }

        public string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive)
        {
            // Returns one row per report with its earliest start and latest end. onlyActive limits
            // this to IsActive rows. A report with no matching rows produces no row at all.
            var sql = "select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime from {0}Activity " +
                               "where ReportId in ({1}) " +
                               (onlyActive ? "and IsActive = true " : string.Empty) +
                                "group by ReportId";

            return String.Format(sql, TablePrefix, string.Join(", ", reportIdParameters.Select(p => "@" + p)));
        }

        public string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters, IEnumerable<string> commonIdParameters, bool inverse)
        {
            // A null list adds no tag filter, and inverse turns "in" into "not in". Under SQL null
            // rules, rows whose CommonGroupListId is null fail a "not in" test and are left out as
            // well.
            var idString = commonIdParameters == null
                ? string.Empty
                : "and CommonGroupListId {0} in ({1}) ".FormatWith(inverse ? "not " : "", string.Join(",", commonIdParameters.Select(p => "@" + p)));

            const string sql = "select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime from {0}Activity " +
                               "where ReportId in ({1}) " +
                               "{2}" +
                                "group by ReportId";

            return String.Format(sql, TablePrefix, string.Join(", ", reportIdParameters.Select(p => "@" + p)), idString);
        }

        public string GetLatestGroupListSql(IEnumerable<string> reportIdParameters)
        {
            // Also groups by Name and Notes. A group list whose activities carry different names
            // or notes therefore yields one row per variant, each with its own highest
            // CurrentChangeSequence as LatestChange.
            const string sql = @"select ReportId,GroupListId, Name, Notes, Max(CurrentChangeSequence) as LatestChange from {0}Activity " +
                                "where ReportId in ({1}) " +
                                "group by ReportId, GroupListId, Name, Notes";

            return String.Format(sql, TablePrefix, string.Join(", ", reportIdParameters.Select(p => "@" + p)));
        }

        public string GetUsedGroupListIdsSql()
        {
            // Each GroupListId referenced by at least one activity of the report, once.
            const string sql = @"select distinct GroupListId from {0}Activity " +
                               " where ReportId = @ReportId ";

            return String.Format(sql, TablePrefix);
        }

        public DbTable ActivityTimeTableByHour()
        {
            // Descriptor of the hourly activity index that the 10-day branches above read.
            return ActivityReportTables.ActivityTimeTable(TablePrefix);
        }

        public string DeleteActivityTimeByHourSql(int? queryIndex)
        {
            const string sql = "delete from {0} " +
                               "where {1}" +
                               "{2}" +
                               "{3}";

            return String.Format(sql, ActivityReportTables.GetActivityTimeTableName(TablePrefix),
                                              "ReportId = @ReportId{0} and ".FormatWith(queryIndex),
                                              "Hour = @Hour{0} and ".FormatWith(queryIndex),
                                              "ActivityId = @ActivityId{0}".FormatWith(queryIndex));
        }

        public string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters)
        {
            // Looks up CommonId for each KeyHash within one @ReportGroupType. Hashes without a
            // stored row are simply absent from the result.
            const string sql = "select CommonId, KeyHash from {0}CommonGroup " +
                                "where ReportGroupType = @ReportGroupType and " +
                                "KeyHash in ({1})";

            return String.Format(sql, TablePrefix, string.Join(",", keyHashParameters.Select(p => "@" + p)));
        }

        public string UpdateCommonGroupSql(int? queryIndex)
        {
            const string sql = "update {0}CommonGroup set ReportGroupType = @ReportGroupType{1}, KeyHash = @KeyHash{2}, " +
                               "GroupType = @GroupType{3}, Key = @Key{4}, Name = @Name{5}, Color = @Color{6}, " +
                               "Icon16 = @Icon16{7}, Icon32 = @Icon32{8}, IsBillable = @IsBillable{9}, UpperKey = @UpperKey{10} " +
                               "where CommonId = @CommonId{11}";

            return String.Format(sql, TablePrefix,
                                       queryIndex, queryIndex, queryIndex, queryIndex, queryIndex, queryIndex, queryIndex,
                                       queryIndex, queryIndex, queryIndex, queryIndex);
        }

        public string ColllectCommonGroupGarbageSql()
        {
            // Anti-join. A CommonGroup row is deleted when no row of the prefixed Group table has
            // the same ReportGroupType and KeyHash; the left join then leaves gtg.ReportGroupType
            // null.
            const string sql = "delete from {0}CommonGroup where CommonId in " +
                                "(select dg.CommonId from {0}CommonGroup dg " +
                                "left join {0}Group gtg on dg.ReportGroupType = gtg.ReportGroupType and dg.KeyHash = gtg.KeyHash " +
                                "where gtg.ReportGroupType is null)";

            return string.Format(sql, TablePrefix);
        }

        public string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters)
        {
            // Same lookup as GetCommonGroupIdsSql, against the CommonGroupList table.
            const string sql = "select CommonId, KeyHash from {0}CommonGroupList " +
                                "where ReportGroupType = @ReportGroupType and " +
                                "KeyHash in ({1})";

            return String.Format(sql, TablePrefix, string.Join(",", keyHashParameters.Select(p => "@" + p)));
        }

        public string GetCommonGroupListIdMapSql()
        {
            // The text has no placeholder, so String.Format returns it unchanged.
            const string sql = "select CommonId, GroupListId from Ar_GroupList where ReportId = @ReportId ";

            return string.Format(sql, TablePrefix);
        }

        public string GetGroupListUsageCountSql()
        {
            // Counts activities per group list in one report. Group lists with no activities do
            // not appear.
            const string sql = "select GroupListId, count(*) " +
                               "from {0}Activity " +
                               "where ReportId = @ReportId group by GroupListId";

            return string.Format(sql, TablePrefix);
        }

        public string GetCommonGroupListUsageTimeSummarySql()
        {
            // For each CommonId, returns the latest Hour and the summed seconds from the daily
            // tag-list table of one report.
            const string sql = "select CommonId, max(Hour), sum(TotalSeconds) from {0}TagListByDay " +
                               "where ReportId = @ReportId group by CommonId";
            return string.Format(sql, TablePrefix);
        }

        public string UpdateCommonGroupListSql()
        {
            // Overwrites the descriptive columns of one common group list by CommonId. Unlike
            // UpdateCommonGroupSql, its parameter names carry no index suffix.
            const string sql = "update {0}CommonGroupList set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, " +
                               "Key = @Key, Name = @Name, Color = @Color, IsBillable = @IsBillable, UpperKey = @UpperKey " +
                               " where CommonId = @CommonId";

            return String.Format(sql, TablePrefix);
        }

        public string CollectCommonGroupListGarbageSql()
        {
            // Same anti-join as ColllectCommonGroupGarbageSql, matching against the prefixed
            // GroupList table.
            const string sql = "delete from {0}CommonGroupList where CommonId in " +
                                "(select dgl.CommonId from {0}CommonGroupList dgl " +
                                "left join {0}GroupList gtgl on dgl.ReportGroupType = gtgl.ReportGroupType and dgl.KeyHash = gtgl.KeyHash " +
                                "where gtgl.ReportGroupType is null)";

            return string.Format(sql, TablePrefix);
        }

        public DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return ActivityReportTables.GroupTimeTable(TablePrefix, timeTableRule, reportGroupType);
        }

        public string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
        {
            const string sql = "select Hour, CommonId, TotalSeconds{0} " +
                               "from {1} " +
                               "where ReportId = @ReportId {2} " +
                               "and Hour in ({3})";

            // Placeholders: {0} is the optional column, {1} the table, {2} the optional condition,
            // {3} the hour parameter list.
            return String.Format(sql, GetDayOfWeekColumn(timeTableRule),
                                    GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType),
                                    GetDayOfWeekCondition(timeTableRule, "@", "", ""), string.Join(",", hourParameters.Select(p => "@" + p)));
        }

        public string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            // Self-joins one time table, pairing rows of @OldCommonId and @NewCommonId that share
            // report and hour. When the column exists it also matches "and gto.DayOfWeek =
            // gtn.DayOfWeek". For each such clash it returns the old and new totals side by side.
            const string sql = "select gto.Hour, gto.TotalSeconds, gtn.TotalSeconds{0} " +
                               "from {1} gto " +
                               "join {1} gtn " +
                               "on gto.ReportId = gtn.ReportId and gto.Hour = gtn.Hour {2} " +
                               "where gto.ReportId = @ReportId and gto.CommonId = @OldCommonId and gtn.CommonId = @NewCommonId";

            return String.Format(sql, GetDayOfWeekColumn(timeTableRule, "gto."), 
                                             GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType), 
                                             GetDayOfWeekCondition(timeTableRule, "gto.", "gtn.", ""));
        }

        /// <summary>
        /// Unlike its neighbours, this inlines values as literals instead of parameters. The hour
        /// is written with invariant culture as 'yyyy-MM-dd HH:mm:ss' text. Example: 3600 seconds,
        /// report 5, common id 9 gives "set TotalSeconds = 3600 where ReportId = 5 and Hour = '…'
        /// and CommonId = 9". The DayOfWeek condition depends only on dayOfWeek having a value, not
        /// on the rule.
        /// </summary>
        public DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int totalSeconds, int reportId, DateTime hour, int? dayOfWeek, int commonId)
        {
            const string sql = "update {0} set TotalSeconds = {1} " +
                               "where ReportId = {2} and  " +
                               "Hour = '{3}' {4} and " +
                               "CommonId = {5}";

            return DbQuery.Create(String.Format(sql, 
                                                        GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType), totalSeconds, 
                                                        reportId, hour.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), GetDayOfWeekCondition(dayOfWeek), commonId));
        }

        public string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int? queryIndex)
        {
            const string sql = "delete from {0} " +
                               "where ReportId = @ReportId{1} and " +
                               "Hour = @Hour{2} {3} and " +
                               "CommonId = @CommonId{4}";

            // The index is also appended to the DayOfWeek parameter; for example, index 7 gives
            // "and @DayOfWeek7 = DayOfWeek" when the table has that column.
            return String.Format(sql, GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType),
                                            queryIndex, queryIndex,
                                            GetDayOfWeekCondition(timeTableRule, "@", "", queryIndex.HasValue ? queryIndex.ToString() : null), queryIndex);
        }

        public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            // Removes every hour of one CommonId in one report, with no time filter.
            const string sql = "delete from {0} " +
                               "where ReportId = @ReportId and CommonId = @CommonId";

            return String.Format(sql, GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType));
        }

        public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
        {
            // Removes only the listed hours of one CommonId. The DayOfWeek condition is added
            // exactly as in GetGroupTimesSql.
            const string sql = "delete from {0} " +
                               "where ReportId = @ReportId and Hour in ({1}) " +
                               "{2} and CommonId = @CommonId";
                                   
            return String.Format(sql, GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType), string.Join(",", hourParameters.Select(p => "@" + p)),
                GetDayOfWeekCondition(timeTableRule, "@", "", ""));
        }

        public string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType)
        {
            const string sql = "insert into {0}" +
                               "(ReportId, Hour{1}, CommonId, TotalSeconds)" +
                               "select ReportId, Hour{1}, @NewCommonId, TotalSeconds " +
                               "from {2} " +
                               "where ReportId = @ReportId and CommonId = @OldCommonId";
            
            return String.Format(sql, GetGroupTimeTableName(timeTableRule.TimeGrouping, newReportGroupType), 
                GetDayOfWeekColumn(timeTableRule), GetGroupTimeTableName(timeTableRule.TimeGrouping, oldReportGroupType));

        }

        public string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            // Reassigns rows in place without summing. Hours where @NewCommonId already has a row
            // are the pairs that GetGroupTimeDuplicatesSql reports.
            const string sql = "update {0} " +
                               "set CommonId = @NewCommonId where ReportId = @ReportId and CommonId = @OldCommonId";

            return String.Format(sql, GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType));
        }

        public string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            // The shared helper builds the statement from the group time table name, with Hour
            // passed as the column.
            return PostgreSqlReportDatabaseProviderHelper.CollectTableGarbageSql(
                GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType), "Hour");
        }

        public string GetCommonGroupListSql(IEnumerable<string> keyStartParameters)
        {
            const string sql = "select CommonId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable from {0}CommonGroupList " +
                                "where ReportGroupType = @ReportGroupType and " +
                                "({1})";

            // Each key-start parameter becomes "UpperKey like @p". They are joined with or and
            // wrapped in parentheses, so the or does not escape the ReportGroupType condition. The
            // bound values act as like patterns.
            return string.Format(sql, TablePrefix, string.Join(" or ", keyStartParameters.Select(p => string.Format("UpperKey like @{0}", p))));
        }

        public string GetCommonGroupListSql(IEnumerable<int> commonIds)
        {
            const string sql = "select CommonId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable from {0}CommonGroupList " +
                               "where CommonId in ({1})";

            // The ids are integers and are written into the text directly.
            return string.Format(sql, TablePrefix, string.Join(", ", commonIds));
        }

        /// <summary>
        /// Produces "select sum(TotalSeconds), CommonId[, extra] from ( branch union all branch … )
        /// t where ReportId in (…) [and CommonId in (…)] group by …". Each dictionary entry adds
        /// one branch reading {prefix}TagListBy{TimeGrouping}. With no entries, the inner query is
        /// empty and the SQL is invalid.
        /// </summary>
        public string GetQueryTimesSql(int[] reportIds, string selectColumn, string groupByColumn, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, int[] commonIds, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int shiftDayStart)
        {
            var sqlBuilder = new StringBuilder();
            // The outer query only sees the inner columns. selectColumn must therefore define
            // whatever groupByColumn names, for example GetHourOfDayColumnSql's alias Date with
            // groupByColumn "Date".
            var groupBy = string.IsNullOrEmpty(groupByColumn) ? "CommonId" : "CommonId, " + groupByColumn;
            sqlBuilder.AppendLine("select sum(TotalSeconds) TotalSeconds, {0}".FormatWith(groupBy));
            sqlBuilder.AppendLine("from (");
            var hasTable = false;
            foreach (var hourOperations in hourQueryByTable)
            {
                // The first branch gets no separator; every later one is preceded by "union all".
                if (hasTable)
                    sqlBuilder.AppendLine("union all");
                else
                    hasTable = true;
                // HourSign is emitted directly in front of TotalSeconds, so whatever text it holds
                // applies to that branch's seconds before summing.
                sqlBuilder.AppendLine("select ReportId, CommonId, {0}TotalSeconds".FormatWith(hourOperations.Key.HourSign));
                if (!String.IsNullOrEmpty(selectColumn))
                    sqlBuilder.Append(", {0}".FormatWith(selectColumn));
                sqlBuilder.AppendLine(" from {0} where ".FormatWith("{0}TagListBy{1}".FormatWith(TablePrefix, hourOperations.Key.TimeGrouping)));
                // These filters sit inside each branch because the branch does not carry Hour out
                // to t. The hour-of-day test uses the raw Hour, while the day-of-week test uses
                // the shifted Hour. Null filters are dropped. If all three are null, "where" is
                // left with nothing after it.
                var filters = new[] {HourConditionBuilder.GetHourConditions(hourOperations.Value, false), 
                                    GetHourOfDaySql(hoursOfDay), GetDayOfWeekSql(daysOfWeek, shiftDayStart)};
                sqlBuilder.AppendLine(string.Join(" and ", filters.Where(f => f != null).Select(f => "({0})".FormatWith(f))));
            }
            // ReportId and CommonId are carried out of every branch, so they can be filtered once
            // here. Integer ids are inlined.
            sqlBuilder.AppendLine(") t where ReportId in ({0})".FormatWith(string.Join(",", reportIds)));
            if (commonIds != null)
                sqlBuilder.AppendLine(" and CommonId in ({0})".FormatWith(string.Join(",", commonIds)));

            sqlBuilder.AppendLine("group by {0}".FormatWith(groupBy));
            return sqlBuilder.ToString();
        }

        private string GetShiftedDateSql(string hourColumn, int shiftDayStart)
        {
            // The shift is subtracted. A shift of 4 gives "(Hour + interval '-4 hours')", so a
            // 03:00 hour counts as 23:00 of the previous day. A negative shift moves hours forward
            // instead.
            return string.Format("({0} + interval '{1} hours')", hourColumn, -shiftDayStart);
        }

        public string GetHourOfDayColumnSql(int shiftDayStart)
        {
            // Aliased as Date so that GetQueryTimesSql's groupByColumn can refer to it by that
            // name.
            return string.Format("date_part('hour', {0}) Date", GetShiftedDateSql("Hour", shiftDayStart));
        }

        public string GetHourOfDaySql(int[] hoursOfDay)
        {
            // Null means no filter, and the callers drop null fragments. Values are compared with
            // date_part on the unshifted Hour, so they range over 0 to 23.
            if (hoursOfDay == null)
                return null;
            return string.Format("(date_part('hour', Hour) in ({0}))", string.Join(",", hoursOfDay));
        }

        public string GetDayOfWeekSql(DayOfWeek[] daysOfWeek, int shiftDayStart)
        {
            // PostgreSQL's dow numbers Sunday 0 through Saturday 6, the same as the DayOfWeek
            // enum's integers, so a plain cast works. Monday and Friday give "in (1,5)".
            if (daysOfWeek != null)
                return string.Format("extract(dow from {0}) in ({1})", GetShiftedDateSql("Hour", shiftDayStart), string.Join(",", daysOfWeek.Cast<int>()));

            return null;
        }

        /// <summary>
        /// Every bucket is taken from the shifted hour, so a day start shift moves early hours into
        /// the previous day, week, month or year.
        /// </summary>
        public string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart)
        {
            switch (dateType)
            {
                case GroupByTime.Day:
                    return String.Format("date_trunc('day',{0})", GetShiftedDateSql(hourColumn, shiftDayStart));
                case GroupByTime.Week:
                    // {0} receives the whole hours since 1900-01-01 of hourColumn, and {1}
                    // receives shiftDayStart, which the template subtracts in hour units. A
                    // firstDayOfWeek with no template makes the dictionary indexer throw
                    // KeyNotFoundException.
                    return string.Format(_weekSql[firstDayOfWeek], "(extract(epoch from ({0}-'1900-01-01'::date))/3600)::integer".FormatWith(hourColumn), shiftDayStart);
                case GroupByTime.Month:
                    return String.Format("date_trunc('Month',{0})", GetShiftedDateSql(hourColumn, shiftDayStart));
                case GroupByTime.Year:
                    return String.Format("date_trunc('Year',{0})", GetShiftedDateSql(hourColumn, shiftDayStart));
                default:
                    // Any other GroupByTime value has no bucket expression.
                    throw new ArgumentOutOfRangeException("dateType");
            }
        }

        public string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType)
        {
            const string sql = "select CommonId, ReportGroupType, KeyHash, GroupType, Key, Name, Color, Icon16, Icon32, IsBillable from {0}CommonGroup " +
                               "where KeyHash in ({1}) " +
                               "and ReportGroupType = {2}";

            // Key hashes are inlined as quoted literals, with single quotes doubled by
            // EscapeSqlLiteral. The byte group type is inlined as a number.
            return string.Format(sql, TablePrefix, string.Join(", ", keyHashBatch.Select(h => "'{0}'".FormatWith(EscapeSqlLiteral(h)))), reportGroupType);
        }

        /// <summary>
        /// Sums all seconds across the chosen tables. Each branch appends HourConditionBuilder's
        /// output (flag true) directly after its from clause. The branches keep Hour so that the
        /// outer GetQueryFilters can test day of week and hour of day on t.
        /// </summary>
        public string GetTotalHoursSql(int[] reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
                                       DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            var sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("select sum(TotalSeconds) TotalSeconds from (");
            bool first = true;
            foreach (var hourOperations in hourQueryByTable)
            {
                if (!first)
                    sqlBuilder.AppendLine("union all");
                else
                    first = false;
                sqlBuilder.AppendLine("select ReportId, Hour, {0}TotalSeconds".FormatWith(hourOperations.Key.HourSign));
                sqlBuilder.AppendLine("from {0}".FormatWith(GetGroupTimeTableName(hourOperations.Key.TimeGrouping, reportGroupType)));
                sqlBuilder.AppendLine(HourConditionBuilder.GetHourConditions(hourOperations.Value, true));
            }
            sqlBuilder.AppendLine(") t where ");
            sqlBuilder.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, shiftDayStart));

            return sqlBuilder.ToString();
        }

        /// <summary>
        /// Ranks common groups by summed seconds, largest first. A maxResultCount adds a limit;
        /// null returns every group.
        /// </summary>
        public string GetTopGroupsSql(int[] reportIds, byte reportGroupType, int? maxResultCount, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
                                      DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            var sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("select CommonId, sum(TotalSeconds) TotalSeconds from (");
            bool first = true;
            foreach (var hourOperations in hourQueryByTable)
            {
                if (!first)
                    sqlBuilder.AppendLine("union all");
                else
                    first = false;
                sqlBuilder.AppendLine("select ReportId, Hour, CommonId, {0}TotalSeconds".FormatWith(hourOperations.Key.HourSign));
                sqlBuilder.AppendLine("from {0}".FormatWith(GetGroupTimeTableName(hourOperations.Key.TimeGrouping, reportGroupType)));
                sqlBuilder.AppendLine(HourConditionBuilder.GetHourConditions(hourOperations.Value, true));
            }
            sqlBuilder.AppendLine(") t where ");
            sqlBuilder.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, shiftDayStart));
            sqlBuilder.AppendLine("group by CommonId");
            sqlBuilder.AppendLine("order by TotalSeconds desc");
            if (maxResultCount.HasValue)
                sqlBuilder.AppendLine("limit {0}".FormatWith(maxResultCount));
            return sqlBuilder.ToString();
        }

        /// <summary>
        /// The ReportId filter is always present, so the where clause never ends up empty. The
        /// order is report, day of week, hour of day, each in parentheses and joined with and.
        /// Example: reports {1,2}, Saturday only, no hours, shift 0 gives "(ReportId in (1,2)) and
        /// (extract(dow from (Hour + interval '0 hours')) in (6))".
        /// </summary>
        private string GetQueryFilters(DayOfWeek[] daysOfWeek, int[] hoursOfDay, int[] reportIds, int shiftDayStart)
        {
            var queryFilters = new[] {"ReportId in ({0})".FormatWith(string.Join(",", reportIds)),
                                     GetDayOfWeekSql(daysOfWeek, shiftDayStart), GetHourOfDaySql(hoursOfDay)
                                 };
            return string.Join(" and ", queryFilters.Where(f => f != null).Select(f => "({0})".FormatWith(f)));
        }

        public string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds)
        {
            // Integer ids are inlined. The column list matches the key-hash variant above.
            const string sql = "select CommonId, ReportGroupType, KeyHash, GroupType, Key, Name, Color, Icon16, Icon32,IsBillable from {0}CommonGroup " +
                               "where CommonId in ({1})";

            return string.Format(sql, TablePrefix, string.Join(", ", commonIds));
        }

        private string GetGroupTimeTableName(ActivityReportTimeGrouping timeGrouping, byte reportGroupType)
        {
            // The single place where group time table names are derived, shared by every
            // time-table method in this class.
            return ActivityReportTables.GetGroupTimeTableName(TablePrefix, timeGrouping, reportGroupType);
        }

        /// <summary>
        /// Each dictionary entry becomes "ReportGroupType = t and KeyHash in ('…')", and the
        /// entries are joined with or. Because and binds tighter than or, each pair stays together
        /// without parentheses. {2: {a, b}} gives "where ReportGroupType = 2 and KeyHash in
        /// ('a','b')". An empty dictionary leaves "where" bare.
        /// </summary>
        public string GetGroupReportCommonGroupSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            var sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("select CommonId, ReportGroupType, KeyHash from {0}CommonGroup ".FormatWith(TablePrefix));
            sqlBuilder.AppendLine("where {0}".FormatWith(string.Join(" or ", keyHashesByGroupType.Select(x => "ReportGroupType = {0} and KeyHash in ({1})"
                .FormatWith(x.Key, string.Join(",", x.Value.Select(kh => "'{0}'".FormatWith(EscapeSqlLiteral(kh))))))))
            );
            return sqlBuilder.ToString();
        }

        /// <summary>
        /// Same construction as GetGroupReportCommonGroupSql, against CommonGroupList.
        /// </summary>
        public string GetGroupReportCommonGroupListSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            var sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("select CommonId, ReportGroupType, KeyHash from {0}CommonGroupList ".FormatWith(TablePrefix));
            sqlBuilder.AppendLine("where {0}".FormatWith(string.Join(" or ", keyHashesByGroupType.Select(x => "ReportGroupType = {0} and KeyHash in ({1})"
                .FormatWith(x.Key, string.Join(",", x.Value.Select(kh => "'{0}'".FormatWith(EscapeSqlLiteral(kh))))))))
            );
            return sqlBuilder.ToString();
        }

        /// <summary>
        /// Returns totals per report. The branches carry Hour and CommonId so that the outer
        /// filters can test them. A null commonIds counts every common id.
        /// </summary>
        public string GetTotalSecondsByReportIdsSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            var sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("select ReportId, sum(TotalSeconds) TotalSeconds");
            sqlBuilder.AppendLine("from (");
            bool first = true;
            foreach (var hourOperations in hourQueryByTable)
            {
                if (!first)
                    sqlBuilder.AppendLine("union all");
                else
                    first = false;
                sqlBuilder.AppendLine("select ReportId, Hour, CommonId, {0}TotalSeconds".FormatWith(hourOperations.Key.HourSign));
                sqlBuilder.AppendLine("from {0}".FormatWith(GetGroupTimeTableName(hourOperations.Key.TimeGrouping, reportGroupType)));
                sqlBuilder.AppendLine(HourConditionBuilder.GetHourConditions(hourOperations.Value, true));

            }
            sqlBuilder.AppendLine(") t where ");
            var filters = new[] {"ReportId in ({0})".FormatWith(string.Join(",", reportIds)), 
                                commonIds == null ? null : "CommonId in ({0})".FormatWith(string.Join(",", commonIds)),
                                GetDayOfWeekSql(daysOfWeek, shiftDayStart), GetHourOfDaySql(hoursOfDay)};
            sqlBuilder.AppendLine(string.Join(" and ", filters.Where(f => f != null).Select(f => "({0})".FormatWith(f))));
            sqlBuilder.AppendLine("group by ReportId");
            return sqlBuilder.ToString();
        }

        /// <summary>
        /// Returns totals per report and hour, with only report and optional common id filters; it
        /// has no day-of-week or hour-of-day filters.
        /// </summary>
        public string GetTotalSecondsByReportHourSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable)
        {
            var sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("select ReportId, Hour, sum(TotalSeconds) TotalSeconds");
            sqlBuilder.AppendLine("from (");
            bool first = true;
            foreach (var hourOperations in hourQueryByTable)
            {
                if (!first)
                    sqlBuilder.AppendLine("union all");
                else
                    first = false;
                sqlBuilder.AppendLine("select ReportId, Hour, CommonId, {0}TotalSeconds".FormatWith(hourOperations.Key.HourSign));
                sqlBuilder.AppendLine("from {0}".FormatWith(GetGroupTimeTableName(hourOperations.Key.TimeGrouping, reportGroupType)));
                sqlBuilder.AppendLine(HourConditionBuilder.GetHourConditions(hourOperations.Value, true));
            }
            sqlBuilder.AppendLine(") t where ");
            var filters = new[] {"ReportId in ({0})".FormatWith(string.Join(",", reportIds)), 
                                commonIds == null ? null : "CommonId in ({0})".FormatWith(string.Join(",", commonIds))};
            sqlBuilder.AppendLine(string.Join(" and ", filters.Where(f => f != null).Select(f => "({0})".FormatWith(f))));
            sqlBuilder.AppendLine("group by ReportId, Hour");
            return sqlBuilder.ToString();
        }

        /// <summary>
        /// Each branch computes the date bucket with GetDateSql, so rows from tables of different
        /// groupings fall into the same "Day" bucket. The outer query groups by CommonId and
        /// bucket, summing across every listed report. Hour is kept for the hour-of-day filter, and
        /// daysOfWeek is not applied here.
        /// </summary>
        public string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            var sqlBuilder = new StringBuilder();
            // "Day" is quoted so that this alias and the group by refer to the same identifier.
            sqlBuilder.AppendLine("select CommonId, \"Day\", sum(TotalSeconds) TotalSeconds");
            sqlBuilder.AppendLine("from (");
            bool first = true;
            foreach (var hourOperations in hourQueryByTable)
            {
                if (!first)
                    sqlBuilder.AppendLine("union all");
                else
                    first = false;
                sqlBuilder.AppendLine("select ReportId, CommonId, {0} \"Day\", {1}TotalSeconds, Hour".FormatWith(GetDateSql("Hour", dateType, firstDayOfWeek, shiftDayStart), hourOperations.Key.HourSign));
                sqlBuilder.AppendLine("from {0}".FormatWith(GetGroupTimeTableName(hourOperations.Key.TimeGrouping, reportGroupType)));
                sqlBuilder.AppendLine(HourConditionBuilder.GetHourConditions(hourOperations.Value, true));
            }
            sqlBuilder.AppendLine(") t where ");
            var filters = new[] {"ReportId in ({0})".FormatWith(string.Join(",", reportIds)), 
                                commonIds == null ? null : "CommonId in ({0})".FormatWith(string.Join(",", commonIds)),
                                GetHourOfDaySql(hoursOfDay)};
            sqlBuilder.AppendLine(string.Join(" and ", filters.Where(f => f != null).Select(f => "({0})".FormatWith(f))));
            sqlBuilder.AppendLine("group by CommonId, \"Day\"");
            return sqlBuilder.ToString();
        }

        /// <summary>
        /// Returns ", DayOfWeek" or ", gto.DayOfWeek" so it can be appended straight to a column
        /// list, or an empty string when the table has no such column.
        /// </summary>
        private string GetDayOfWeekColumn(ActivityReportTimeTableRule timeTableRule, string columnPrefix = "")
        {
            if (!timeTableRule.ContainsDayOfWeekColumn)
                return "";
            
            return ", {0}DayOfWeek".FormatWith(columnPrefix);
        }
        
        private string GetDayOfWeekCondition(ActivityReportTimeTableRule timeTableRule, string columnPrefix1, string columnPrefix2 = "", string columnPostfix1 = "")
        {
            if (!timeTableRule.ContainsDayOfWeekColumn)
                return "";
            
            return "and {0}DayOfWeek{1} = {2}DayOfWeek".FormatWith(columnPrefix1, columnPostfix1, columnPrefix2);
        }

        /// <summary>
        /// Literal form used by UpdateGroupTimeQuery; for example, 3 gives "and DayOfWeek = 3".
        /// </summary>
        private string GetDayOfWeekCondition(int? dayOfWeek)
        {
            if (dayOfWeek.HasValue)
                return "and DayOfWeek = {0}".FormatWith(dayOfWeek);
            return "";
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted literal, for example a'b
        /// → a''b. Null passes through as null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
