using System.Linq;
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport.Updaters
{
    public class PostgreSqlActivityReportDbVersionUpdater_2_4_0_0 : SqlActivityReportDbVersionUpdater_2_4_0_0
    {
        public PostgreSqlActivityReportDbVersionUpdater_2_4_0_0(string upgradeScript)
        {
            UpgradeScript = upgradeScript;
            DeleteTableContentsScript = "truncate table Ar_ActivityByHour";
            // Inserts the start hour of every activity. It adds the end hour only when the
            // truncated hours differ by exactly one. The end time minus one second keeps an end on
            // the hour in the previous slot. So 10:15–11:00 gives one row (10:00), and 10:15–11:30
            // gives two rows (10:00 and 11:00).
            CreateGetInsertAllSingleHourActivitiesScript = "insert into Ar_ActivityByHour(ReportId, Hour, ActivityId) ( select ReportId, date_trunc('hour', StartLocalTime) as Hour, ActivityId from Ar_Activity union all select ReportId, date_trunc('hour', EndLocalTime - interval '1 second' ) as Hour, ActivityId from Ar_Activity where DATE_PART('day', date_trunc('hour', EndLocalTime - interval '1 second' ) - date_trunc('hour', StartLocalTime)) * 24 + DATE_PART('hour', date_trunc('hour', EndLocalTime - interval '1 second') - date_trunc('hour', StartLocalTime)) = 1 )";
            // Selects only activities whose hour span exceeds one, which the INSERT above skips,
            // paged after @LastActivityId.
            CreateGetScript = batchSize => "select StartLocalTime, EndLocalTime, ActivityId from Ar_Activity where ReportId=@ReportId and ActivityId > @LastActivityId and DATE_PART('day', date_trunc('hour', EndLocalTime - interval '1 second' ) - date_trunc('hour', StartLocalTime)) * 24 + DATE_PART('hour', date_trunc('hour', EndLocalTime - interval '1 second') - date_trunc('hour', StartLocalTime)) > 1" +
                                           $" order by ActivityId limit {batchSize}";
        }
    }
}
