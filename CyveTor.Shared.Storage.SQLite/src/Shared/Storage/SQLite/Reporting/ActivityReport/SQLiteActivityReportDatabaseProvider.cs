/*
 * Builds the SQLite statement text that the activity report storage runs against its activity,
 * common group, common group list and per-grouping group time tables; no method here executes
 * anything. Every table name starts with TablePrefix, and the DbTable definitions are built with
 * the same prefix, so the schema and the SQL name the same tables. Row-level statements use named
 * parameters ("@Name", "@ReportId"), which the caller must bind under exactly those names. The
 * aggregate report queries share one shape: a union all with one branch per hourQueryByTable
 * entry, wrapped in an outer select that filters and groups. Small private helpers return optional
 * fragments as empty strings or nulls, and callers drop those.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.SQLite.Reporting.ActivityReport
{
    public class SQLiteActivityReportDatabaseProvider : ISqlActivityReportDatabaseProvider
    {
        /// <summary>
        /// The prefix is passed to ActivityReportTables when building the DbTable definitions and
        /// is also written into every SQL string, so changing it renames all tables at once.
        /// </summary>
        public static readonly string TablePrefix = "Ar_";

        public string ConnectionString { get; }

        public DbTable ActivityTable { get; }

        public DbTable CommonGroupTable { get; } =
            ActivityReportTables.CommonGroupTable(TablePrefix);

        public DbTable CommonGroupListTable { get; } =
            ActivityReportTables.CommonGroupListTable(TablePrefix);

        public SQLiteActivityReportDatabaseProvider(
            IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            // The three arguments are passed through unchanged; the settings snapshot decides the
            // final connection string.
            ConnectionString = appSettingsSnapshot.GetSQLiteConnectionString(
                "ActivityReport", DatabaseTypes.Reporting, "CyveTorReports.db");

            ActivityTable = ActivityReportTables.ActivityTable(TablePrefix);
        }

        public string UpdateActivitySql()
        {
            // Keyed on the pair ReportId and ActivityId. SourceId is read by the select statements
            // but is not set here, so an update leaves its stored value untouched.
            return $"update {TablePrefix}Activity set Name = @Name, GroupId = @GroupId, CommonGroupId = @CommonGroupId, " +
                $"GroupListId = @GroupListId, CommonGroupListId = @CommonGroupListId, IsActive = @IsActive, IsBillable = @IsBillable, StartLocalTime = @StartLocalTime, StartUtcTime = @StartUtcTime, " +
                $"EndLocalTime = @EndLocalTime, EndUtcTime = @EndUtcTime, Notes = @Notes, RelatedActivityId = @RelatedActivityId, CurrentChangeSequence = @CurrentChangeSequence," +
                $"CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string UpdateActivityNamesSql()
        {
            // Updates every activity in the report that shares the GroupListId, not a single row.
            return $"update {TablePrefix}Activity set Name = @Name, IsBillable = @IsBillable where ReportId = @ReportId " +
                $"and GroupListId = @GroupListId";
        }

        public string UpdateActivityCommonGroupIdsSql()
        {
            // Re-points all activities of one GroupId in the report to a new CommonGroupId.
            return $"update {TablePrefix}Activity set CommonGroupId = @CommonGroupId where ReportId = @ReportId " +
                $"and GroupId = @GroupId";
        }

        public string UpdateActivityCommonGroupListIdsSql()
        {
            return $"update {TablePrefix}Activity set CommonGroupListId = @CommonGroupListId " +
                $"where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        public string DeleteActivitySql()
        {
            return $"delete from {TablePrefix}Activity where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string CollectActivityGarbageSql()
        {
            // Delegates to the shared helper, naming the Activity table and "ActivityId" as its
            // key column.
            return SQLiteReportDatabaseProviderHelper.CollectTableGarbageSql($"{TablePrefix}Activity", "ActivityId");
        }

        public string GetActivitySql()
        {
            return "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
                "StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                $"CurrentChangeSequence, CurrentChangeRandomValue, Other from {TablePrefix}Activity " +
                "where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string GetActivitiesSql(IEnumerable<string> reportIdParameters)
        {
            return "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
                "StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                $"CurrentChangeSequence, CurrentChangeRandomValue, Other from {TablePrefix}Activity " +
                $" where ReportId in ({String.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                $"and StartLocalTime < @ToTime and EndLocalTime > @FromTime";
        }

        /// <summary>
        /// Returns an empty string for null or empty tags, so the caller adds no filter. Otherwise
        /// each tag is matched against Name plus a trailing comma, which is true only when the
        /// first comma-separated part of Name equals the tag. For example, Name "work,meeting"
        /// gives "work,meeting," and matches the tag "work" but not "meeting". Quotes are doubled
        /// and backslash, % and _ are escaped with a backslash (declared by escape), so a tag such
        /// as "a_b" becomes the literal pattern 'a\_b,%'.
        /// </summary>
        private string GetTagsSqlFilter(IEnumerable<string> tags, bool inverse)
        {
            if (tags == null || !tags.Any())
                return string.Empty;

            tags = tags
                .Select(
                    t =>
                        $"Name ||','{(inverse ? " not" : string.Empty)} like '{t.Replace("'", "''").Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_")},%' escape '\\'");
            // Inverse mode uses "not like" joined with "and", so a row must avoid every tag.
            // Normal mode joins with "or", so any tag matches.
            string filter = inverse
                ? $"{string.Join(" and ", tags)}"
                : $"{string.Join(" or ", tags)}";

            // The trailing space matters: the caller appends "group by" straight after this
            // fragment.
            return $"and ({filter}) ";
        }

        public string GetFirstLastActivitiesFromComputerUsageSql(IEnumerable<string> reportIdParameters)
        {
            // Counts only rows with IsActive = 1 and returns, per report, the earliest start and
            // latest end.
            return $"select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime from {TablePrefix}Activity " +
                $"where ReportId in ({String.Join(", ", reportIdParameters.Select(p => "@" + p))}) and IsActive = 1 group by ReportId";
        }

        public string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters,
            IEnumerable<string> tags,
            bool inverse)
        {
            // Unlike the computer-usage variant, this applies no IsActive filter; only the tag
            // fragment restricts the rows.
            return $"select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime from {TablePrefix}Activity " +
                $"where ReportId in ({String.Join(", ", reportIdParameters.Select(p => "@" + p))}) {GetTagsSqlFilter(tags, inverse)}group by ReportId";
        }

        public string GetLatestGroupListSql(IEnumerable<string> reportIdParameters)
        {
            // Groups by Name and Notes as well as GroupListId, so a group list that appears under
            // two different names yields two rows, each with its own highest
            // CurrentChangeSequence.
            return $"select ReportId,GroupListId, Name, Notes, Max(CurrentChangeSequence) as LatestChange from {TablePrefix}Activity " +
                $"where ReportId in ({String.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                $"group by ReportId, GroupListId, Name, Notes";
        }

        public string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters)
        {
            return $"select CommonId, KeyHash from {TablePrefix}CommonGroup " +
                $"where ReportGroupType = @ReportGroupType and KeyHash in ({String.Join(",", keyHashParameters.Select(p => "@" + p))})";
        }

        public string UpdateCommonGroupSql(int? queryIndex)
        {
            return $"update {TablePrefix}CommonGroup set ReportGroupType = @ReportGroupType{queryIndex}, KeyHash = @KeyHash{queryIndex}, " +
                $"GroupType = @GroupType{queryIndex}, [Key] = @Key{queryIndex}, Name = @Name{queryIndex}, Color = @Color{queryIndex}, " +
                $"Icon16 = @Icon16{queryIndex}, Icon32 = @Icon32{queryIndex}, IsBillable = @IsBillable{queryIndex} " +
                $"where CommonId = @CommonId{queryIndex}";
        }

        /// <summary>
        /// Deletes CommonGroup rows that no Group row references through the pair (ReportGroupType,
        /// KeyHash). The left join leaves gtg columns null exactly for those orphans.
        /// </summary>
        public string ColllectCommonGroupGarbageSql()
        {
            return $"delete from {TablePrefix}CommonGroup where CommonId in " +
                   $"(select dg.CommonId from {TablePrefix}CommonGroup dg " +
                   $"left join {TablePrefix}Group gtg on dg.ReportGroupType = gtg.ReportGroupType and dg.KeyHash = gtg.KeyHash " +
                   $"where gtg.ReportGroupType is null)";
        }

        public string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters)
        {
            return $"select CommonId, KeyHash from {TablePrefix}CommonGroupList " +
                $"where ReportGroupType = @ReportGroupType and KeyHash in ({String.Join(",", keyHashParameters.Select(p => "@" + p))})";
        }

        public string UpdateCommonGroupListSql()
        {
            return $"update {TablePrefix}CommonGroupList set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, " +
                $"[Key] = @Key, Name = @Name, Color = @Color, IsBillable = @IsBillable where CommonId = @CommonId";
        }

        /// <summary>
        /// The same orphan sweep as for common groups, matched against the GroupList table.
        /// </summary>
        public string CollectCommonGroupListGarbageSql()
        {
            return $"delete from {TablePrefix}CommonGroupList where CommonId in " +
                   $"(select dgl.CommonId from {TablePrefix}CommonGroupList dgl " +
                   $"left join {TablePrefix}GroupList gtgl on dgl.ReportGroupType = gtgl.ReportGroupType and dgl.KeyHash = gtgl.KeyHash " +
                   $"where gtgl.ReportGroupType is null)";
        }

        /// <summary>
        /// Returns the table definition for one time grouping and report group type, built by the
        /// same helper that GetGroupTimeTableName uses.
        /// </summary>
        public DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return ActivityReportTables.GroupTimeTable(TablePrefix, timeTableRule, reportGroupType);
        }

        public string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType,
            IEnumerable<string> hourParameters)
        {
            return
                $"select Hour, CommonId, TotalSeconds{GetDayOfWeekColumn(timeTableRule)} " +
                $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                $"where ReportId = @ReportId {GetDayOfWeekCondition(timeTableRule, "@")} " +
                $"and Hour in ({String.Join(",", hourParameters.Select(p => "@" + p))})";
        }

        public string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return
                $"select gto.Hour, gto.TotalSeconds, gtn.TotalSeconds{GetDayOfWeekColumn(timeTableRule, "gto.")} " +
                $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gto " +
                $"join {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gtn " +
                $"on gto.ReportId = gtn.ReportId and gto.Hour = gtn.Hour {GetDayOfWeekCondition(timeTableRule, "gto.", "gtn.")} " +
                $"where gto.ReportId = @ReportId and gto.CommonId = @OldCommonId and gtn.CommonId = @NewCommonId";
        }

        public string UpdateGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType,
            int totalSeconds,
            int? queryIndex)
        {
            // totalSeconds is written into the SQL as a literal, not a parameter. With queryIndex
            // 2 and a DayOfWeek rule, the slot test reads "Hour = @Hour2 and @DayOfWeek2 =
            // DayOfWeek".
            return $"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} set TotalSeconds = {totalSeconds} " +
                $"where ReportId = @ReportId{queryIndex} and  " +
                $"Hour = @Hour{queryIndex} {GetDayOfWeekCondition(timeTableRule, "@", "", queryIndex?.ToString())} and " +
                $"CommonId = @CommonId{queryIndex}";
        }

        public string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType,
            int? queryIndex)
        {
            return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                $"where ReportId = @ReportId{queryIndex} and " +
                $"Hour = @Hour{queryIndex} {GetDayOfWeekCondition(timeTableRule, "@", "", queryIndex?.ToString())} and " +
                $"CommonId = @CommonId{queryIndex}";
        }

        /// <summary>
        /// Removes all hours of one CommonId within one report.
        /// </summary>
        public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                $"where ReportId = @ReportId and CommonId = @CommonId";
        }

        public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType,
            IEnumerable<string> hourParameters)
        {
            return
                $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                $"where ReportId = @ReportId and Hour in ({String.Join(",", hourParameters.Select(p => "@" + p))}) " +
                $"{GetDayOfWeekCondition(timeTableRule, "@")} and CommonId = @CommonId";
        }

        public string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType,
            byte newReportGroupType)
        {
            return
                $"insert into {GetGroupTimeTableName(timeTableRule.TimeGrouping, newReportGroupType)}" +
                $"(ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, CommonId, TotalSeconds)" +
                $"select ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, @NewCommonId, TotalSeconds " +
                $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, oldReportGroupType)} " +
                $"where CommonId = @OldCommonId";
        }

        public string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            // Re-points rows in place across all reports; no ReportId condition applies.
            return $"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                $"set CommonId = @NewCommonId where CommonId = @OldCommonId";
        }

        public string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            // Delegates to the shared helper with the grouping table name and "Hour" as the column
            // it is given.
            return
                SQLiteReportDatabaseProviderHelper.CollectTableGarbageSql(
                    GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType), "Hour");
        }

        public string GetCommonGroupListSql()
        {
            // @KeyStart is compared with LIKE, so any % or _ in the bound value acts as a
            // wildcard.
            return $"select CommonId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable from {TablePrefix}CommonGroupList " +
                $"where ReportGroupType = @ReportGroupType and [Key] like @KeyStart";
        }

        public string GetCommonGroupListSql(IEnumerable<Int32> commonIds)
        {
            // The integer ids are written into the SQL directly rather than bound.
            return $"select CommonId, ReportGroupType, KeyHash, [Key], Name, Color,IsBillable from {TablePrefix}CommonGroupList " +
                $"where CommonId in ({String.Join(", ", commonIds)})";
        }

        public string GetQueryTimesSql(int[] reportIds, string selectColumns, string groupByColumns,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            Dictionary<int, ActivityReportCommonGroupList> groupLists, int[] hoursOfDay, DayOfWeek[] daysOfWeek,
            int shiftDayStart)
        {
            // CommonId always leads both lists. For example, groupByColumns "Hour" gives
            // "CommonId, Hour".
            string groupBy = String.IsNullOrEmpty(groupByColumns) ? "CommonId" : "CommonId, " + groupByColumns;
            string select = String.IsNullOrEmpty(selectColumns) ? "CommonId" : "CommonId, " + selectColumns;
            // The outer query filters on ReportId, so each branch must output it. The check is a
            // substring test, so a select list that already mentions ReportId suppresses the extra
            // column.
            string reportIdColumn = select.Contains("ReportId") ? "" : "ReportId, ";

            StringBuilder sql = new StringBuilder();
            sql.AppendLine("select {0}, sum(TotalSeconds) TotalSeconds", groupBy);
            sql.AppendLine("from (");

            bool firstQuery = true;
            // Needs at least one entry; with none, the "from (" block would contain no select.
            // "union all" separates branches, so duplicate rows from different tables are all
            // summed.
            foreach (KeyValuePair<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> item in hourQueryByTable)
            {
                if (firstQuery)
                    firstQuery = false;
                else
                    sql.AppendLine("union all");

                // item.Key.HourSign is written immediately before TotalSeconds, so its text
                // applies to that branch's value inside the outer sum.
                sql.AppendLine("select {0}{1}, {2}TotalSeconds", reportIdColumn, select, item.Key.HourSign);
                // These branches read from tables named TagListBy plus the time grouping, not from
                // the group time table names used elsewhere.
                sql.AppendLine("from {0} where ", $"{TablePrefix}TagListBy{item.Key.TimeGrouping}");

                // Each tuple holds the parameter names of an inclusive hour range. Two tuples
                // (h0,h1) and (h2,h3) give "Hour between @h0 and @h1 or Hour between @h2 and @h3".
                string[] filters = new[]
                {
                    String.Join(" or ", item.Value.Select(h => String.Format("Hour between @{0} and @{1}", h.Item1.Name, h.Item2.Name))),
                    GetHourOfDaySql(hoursOfDay),
                    GetDayOfWeekSql(daysOfWeek, shiftDayStart)
                };

                // Null filters are dropped and each remaining one is parenthesised, so the "or"
                // between ranges cannot bind across the "and".
                sql.AppendLine(String.Join(" and ", filters.Where(f => f != null).Select(f => $"({f})")));
            }

            sql.AppendLine($") t where ReportId in ({String.Join(",", reportIds)})");

            // Only the dictionary keys are used. An empty dictionary means no CommonId
            // restriction.
            if (groupLists.Count > 0)
                sql.AppendLine(" and CommonId in ({0})", String.Join(",", groupLists.Keys));

            sql.AppendLine("group by CommonId, {0}", groupBy);

            return sql.ToString();
        }

        public string GetHourOfDayColumnSql(int shiftDayStart)
        {
            // Shifts Hour back by shiftDayStart hours before taking the hour, so with
            // shiftDayStart 4 an Hour at 05:00 yields 1. A negative shift produces a positive
            // modifier, for example '2 hours'.
            return $"cast(strftime('%H',datetime(Hour,'{-shiftDayStart} hours')) as integer) Date";
        }

        public string GetHourOfDaySql(int[] hoursOfDay)
        {
            // A null array returns null, which callers drop, so no hour filter applies. This test
            // uses the raw Hour without the day-start shift.
            return hoursOfDay != null
                ? $"cast(strftime('%H',Hour) as integer) in ({String.Join(",", hoursOfDay)})"
                : null;
        }

        public string GetDayOfWeekSql(DayOfWeek[] daysOfWeek, int shiftDayStart)
        {
            // SQLite's %w counts 0 for Sunday through 6, which lines up with the integer values of
            // .NET DayOfWeek. With shiftDayStart 4, Monday 02:00 becomes Sunday 22:00 and counts
            // as Sunday.
            return daysOfWeek != null
                ? $"cast(strftime('%w', datetime(Hour, '{-shiftDayStart} hours')) as integer) " +
                  $"in ({String.Join(",", daysOfWeek.Cast<int>())})"
                : null;
        }

        /// <summary>
        /// Maps a timestamp column to the first date of its period after applying the day-start
        /// shift. For weeks, moving back 6 days and then forward to the next firstDayOfWeek lands
        /// on the week start. For example, with Monday (1) and a Wednesday value, it goes to the
        /// previous Thursday and then forward to the Monday two days before the Wednesday.
        /// </summary>
        public string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart)
        {
            switch (dateType)
            {
                case GroupByTime.Day: return $"date({hourColumn}, '{-shiftDayStart} hours')";
                case GroupByTime.Week: return $"date({hourColumn},'-6 days', '{-shiftDayStart} hours','weekday {(int)firstDayOfWeek}')";
                // Rebuilds the date as year, month and '01' from the shifted value, so the month
                // boundary also follows shiftDayStart.
                case GroupByTime.Month: return $"date(strftime('%Y', datetime({hourColumn}, '{-shiftDayStart} hours'))||'-'||strftime('%m', datetime({hourColumn}, '{-shiftDayStart} hours'))||'-01')";
                case GroupByTime.Year: return $"date(strftime('%Y', datetime({hourColumn}, '{-shiftDayStart} hours'))||'-01-01')";

                default: throw new ArgumentOutOfRangeException(nameof(dateType));
            }
        }

        public string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType)
        {
            // Hashes are inlined as quoted literals with single quotes doubled (O'x becomes
            // 'O''x'), and the group type is inlined as a number.
            return $"select CommonId, ReportGroupType, KeyHash, GroupType, [Key], Name, Color, Icon16, Icon32, IsBillable from {TablePrefix}CommonGroup " +
                $"where KeyHash in ({String.Join(", ", keyHashBatch.Select(h => $"'{h.Replace("'", "''")}'"))}) and ReportGroupType = {reportGroupType}";
        }

        public string GetTotalHoursSql(int[] reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            StringBuilder sql = new StringBuilder();

            // The result is a single row holding the grand total over all branches that pass the
            // filters.
            sql.AppendLine("select sum(TotalSeconds) TotalSeconds from (");

            bool firstQuery = true;
            foreach (KeyValuePair<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> item in hourQueryByTable)
            {
                if (firstQuery)
                    firstQuery = false;
                else
                    sql.AppendLine("union all");

                // ReportId and Hour are kept in each branch only so the outer filters can refer to
                // them.
                sql.AppendLine($"select ReportId, Hour, {item.Key.HourSign}TotalSeconds");
                sql.AppendLine($"from {ActivityReportTables.GetGroupTimeTableName(TablePrefix, item.Key.TimeGrouping, reportGroupType)} where");
                sql.AppendLine(String.Join(" or ", item.Value.Select(h => String.Format("Hour between @{0} and @{1}", h.Item1.Name, h.Item2.Name))));
            }

            sql.AppendLine(") t where ");
            // GetQueryFilters always includes the ReportId test, so the preceding "where" is never
            // left empty.
            sql.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, shiftDayStart));

            return sql.ToString();
        }

        public string GetTopGroupsSql(int[] reportIds, byte reportGroupType, int maxResultCount,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            StringBuilder sql = new StringBuilder();

            // Sums per CommonId across the listed reports and time tables, then sorts largest
            // first.
            sql.AppendLine("select CommonId, sum(TotalSeconds) TotalSeconds from (");

            bool firstQuery = true;
            foreach (KeyValuePair<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> item in hourQueryByTable)
            {
                if (firstQuery)
                    firstQuery = false;
                else
                    sql.AppendLine("union all");

                sql.AppendLine($"select ReportId, Hour, CommonId, {item.Key.HourSign}TotalSeconds");
                sql.AppendLine($"from {ActivityReportTables.GetGroupTimeTableName(TablePrefix, item.Key.TimeGrouping, reportGroupType)} where");
                sql.AppendLine(String.Join(" or ", item.Value.Select(h => String.Format("Hour between @{0} and @{1}", h.Item1.Name, h.Item2.Name))));
            }

            sql.AppendLine(") t where ");
            sql.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, shiftDayStart));
            sql.AppendLine("group by CommonId");
            sql.AppendLine("order by TotalSeconds desc");
            // maxResultCount is inlined as the row limit.
            sql.AppendLine($"limit {maxResultCount}");

            return sql.ToString();
        }

        /// <summary>
        /// Builds the outer filter in this order: report ids, then day of week, then hour of day.
        /// Null parts are skipped and each kept part is parenthesised before joining with "and".
        /// </summary>
        private string GetQueryFilters(DayOfWeek[] daysOfWeek, int[] hoursOfDay, int[] reportIds, int shiftDayStart)
        {
            string[] filters = new[]
            {
                $"ReportId in ({String.Join(",", reportIds)})",
                GetDayOfWeekSql(daysOfWeek, shiftDayStart),
                GetHourOfDaySql(hoursOfDay)
            };

            return String.Join(" and ", filters.Where(f => f != null).Select(f => $"({f})"));
        }

        public string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds)
        {
            return $"select CommonId, ReportGroupType, KeyHash, GroupType, [Key], Name, Color, Icon16, Icon32,IsBillable from {TablePrefix}CommonGroup " +
                $"where CommonId in ({String.Join(", ", commonIds)})";
        }

        private string GetGroupTimeTableName(ActivityReportTimeGrouping timeGrouping, byte reportGroupType)
        {
            return ActivityReportTables.GetGroupTimeTableName(TablePrefix, timeGrouping, reportGroupType);
        }

        /// <summary>
        /// Each group type yields "ReportGroupType = k and KeyHash in (...)" joined with "or".
        /// Since "and" binds tighter than "or", each pair stays together; for example {1:{a},
        /// 2:{b,c}} gives "ReportGroupType = 1 and KeyHash in ('a') or ReportGroupType = 2 and
        /// KeyHash in ('b','c')". An empty dictionary leaves "where" with no condition.
        /// </summary>
        public string GetGroupReportCommonGroupSql(
            Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            StringBuilder sql = new StringBuilder();

            sql.AppendLine($"select CommonId, ReportGroupType, KeyHash from {TablePrefix}CommonGroup ");
            sql.AppendLine(
                "where {0}",
                String.Join(
                    " or ",
                    keyHashesByGroupType.Select(x =>
                        $"ReportGroupType = {x.Key} and KeyHash in ({String.Join(",", x.Value.Select(kh => $"'{kh.Replace("'", "''")}'"))})")));

            return sql.ToString();
        }

        public string GetTotalSecondsByReportIdsSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds,
            byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay,
            int shiftDayStart)
        {
            StringBuilder sql = new StringBuilder();

            sql.AppendLine("select ReportId, sum(TotalSeconds) TotalSeconds");
            sql.AppendLine("from (");

            bool firstQuery = true;
            foreach (KeyValuePair<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> item in hourQueryByTable)
            {
                if (firstQuery)
                    firstQuery = false;
                else
                    sql.AppendLine("union all");

                sql.AppendLine($"select ReportId, Hour, CommonId, {item.Key.HourSign}TotalSeconds");
                sql.AppendLine($"from {ActivityReportTables.GetGroupTimeTableName(TablePrefix, item.Key.TimeGrouping, reportGroupType)} where");
                sql.AppendLine(String.Join(" or ", item.Value.Select(h => String.Format("Hour between @{0} and @{1}", h.Item1.Name, h.Item2.Name))));
            }

            sql.AppendLine(") t where ");

            // A null commonIds omits the CommonId filter, while an empty non-null sequence writes
            // "in ()". CommonId is selected in each branch so this filter can apply.
            var filters = new[]
            {
                $"ReportId in ({String.Join(",", reportIds)})",
                commonIds == null ? null : $"CommonId in ({String.Join(",", commonIds)})",
                GetDayOfWeekSql(daysOfWeek, shiftDayStart),
                GetHourOfDaySql(hoursOfDay)
            };

            sql.AppendLine(String.Join(" and ", filters.Where(f => f != null).Select(f => $"({f})")));
            sql.AppendLine("group by ReportId");

            return sql.ToString();
        }

        public string GetTotalSecondsByReportHourSql(IEnumerable<int> reportIds,
            IEnumerable<int> commonIds,
            byte reportGroupType,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable)
        {
            StringBuilder sql = new StringBuilder();

            // Gives one total per report and hour and, unlike the other totals, applies no
            // day-of-week or hour-of-day filter.
            sql.AppendLine("select ReportId, Hour, sum(TotalSeconds) TotalSeconds").AppendLine("from (");

            bool firstQuery = true;
            foreach (KeyValuePair<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> item in hourQueryByTable)
            {
                if (firstQuery)
                    firstQuery = false;
                else
                    sql.AppendLine("union all");

                sql.AppendLine($"select ReportId, Hour, CommonId, {item.Key.HourSign}TotalSeconds");
                sql.AppendLine(
                    $"from {ActivityReportTables.GetGroupTimeTableName(TablePrefix, item.Key.TimeGrouping, reportGroupType)} where");
                sql.AppendLine(String.Join(" or ",
                    item.Value.Select(h => String.Format("Hour between @{0} and @{1}", h.Item1.Name, h.Item2.Name))));
            }

            sql.AppendLine(") t where ");

            var filters = new[]
            {
                $"ReportId in ({String.Join(",", reportIds)})",
                commonIds == null ? null : $"CommonId in ({String.Join(",", commonIds)})"
            };
            sql.AppendLine(String.Join(" and ", filters.Where(f => f != null).Select(f => $"({f})")));
            sql.AppendLine("group by ReportId, Hour");

            return sql.ToString();
        }

        public string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds, IEnumerable<int> commonIds,
            byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            StringBuilder sql = new StringBuilder();

            // The outer grouping is by CommonId and Day only, so totals from different reports in
            // the listed set merge into one row per group and period.
            sql.AppendLine("select CommonId, Day, sum(TotalSeconds) TotalSeconds");
            sql.AppendLine("from (");

            bool firstQuery = true;
            foreach (KeyValuePair<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> item in hourQueryByTable)
            {
                if (firstQuery)
                    firstQuery = false;
                else
                    sql.AppendLine("union all");

                // Day is computed inside each branch with GetDateSql, so the period start already
                // includes the shift. Hour is carried out unchanged for the outer hour-of-day
                // filter.
                sql.AppendLine(
                    $"select ReportId, CommonId, {GetDateSql("Hour", dateType, firstDayOfWeek, shiftDayStart)} Day, {item.Key.HourSign}TotalSeconds, Hour");
                sql.AppendLine(
                    $"from {ActivityReportTables.GetGroupTimeTableName(TablePrefix, item.Key.TimeGrouping, reportGroupType)} where");
                sql.AppendLine(String.Join(" or ",
                    item.Value.Select(h => String.Format("Hour between @{0} and @{1}", h.Item1.Name, h.Item2.Name))));
            }

            sql.AppendLine(") t where ");

            // No day-of-week filter applies here. The hour-of-day filter tests the unshifted Hour.
            var filters = new[]
            {
                $"ReportId in ({String.Join(",", reportIds)})",
                commonIds == null ? null : $"CommonId in ({String.Join(",", commonIds)})",
                GetHourOfDaySql(hoursOfDay)
            };
            sql.AppendLine(String.Join(" and ", filters.Where(f => f != null).Select(f => $"({f})")));
            sql.AppendLine("group by CommonId, Day");

            return sql.ToString();
        }

        /// <summary>
        /// columnPrefix lets callers qualify the column with an alias, for example "gto." gives ",
        /// gto.DayOfWeek".
        /// </summary>
        private string GetDayOfWeekColumn(ActivityReportTimeTableRule timeTableRule, string columnPrefix = "")
        {
            return timeTableRule.ContainsDayOfWeekColumn
                ? $", {columnPrefix}DayOfWeek"
                : "";
        }

        private string GetDayOfWeekCondition(ActivityReportTimeTableRule timeTableRule, string columnPrefix1,
            string columnPrefix2 = "", string columnPostfix1 = "")
        {
            return timeTableRule.ContainsDayOfWeekColumn
                ? $"and {columnPrefix1}DayOfWeek{columnPostfix1} = {columnPrefix2}DayOfWeek"
                : "";
        }
    }
}
