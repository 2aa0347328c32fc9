using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.MsSql.Reporting.ActivityReport.Updaters
{
    public class MsSqlActivityReportDbVersionUpdater_2_4_0_0 : SqlActivityReportDbVersionUpdater_2_4_0_0
    {
        public MsSqlActivityReportDbVersionUpdater_2_4_0_0(string upgradeScript)
        {
            UpgradeScript = upgradeScript;
            DeleteTableContentsScript = "truncate table Ar_ActivityByHour";
            // dateadd(hh, datediff(hh, 0, t), 0) rounds t down to its hour, and subtracting one
            // second keeps an end exactly on the hour out of the next hour. For example,
            // 10:15–11:00 gives only 10:00, 10:15–11:30 gives 10:00 and 11:00, and 10:15–12:30
            // gives only 10:00.
            CreateGetInsertAllSingleHourActivitiesScript = "insert into Ar_ActivityByHour(ReportId, Hour, ActivityId) " +
                "( select ReportId, dateadd(hh, datediff(hh, 0, StartLocalTime), 0) Hour, ActivityId from Ar_Activity " +
                "union all " +
                "select ReportId, dateadd(hh, datediff(hh, 0, DATEADD (ss, -1, EndLocalTime)), 0) Hour, ActivityId from Ar_Activity where datediff(hh, 0, DATEADD (ss, -1, EndLocalTime)) - datediff(hh, 0, StartLocalTime) = 1 )";
            // Returns only activities whose end hour is two or more hours past their start hour,
            // such as 10:15–12:30, in ActivityId pages following @LastActivityId.
            CreateGetScript = batchSize => string.Format("select top {0} StartLocalTime, EndLocalTime, ActivityId ", batchSize) +
                "from Ar_Activity where ReportId=@ReportId and ActivityId > @LastActivityId and datediff(hh, 0, DATEADD (ss, -1, EndLocalTime)) - datediff(hh, 0, StartLocalTime) > 1 order by ActivityId";
        }
    }
}
