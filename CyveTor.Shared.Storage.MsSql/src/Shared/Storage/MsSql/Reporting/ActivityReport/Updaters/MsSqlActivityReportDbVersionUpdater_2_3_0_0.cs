using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.MsSql.Reporting.ActivityReport.Updaters
{
    public class MsSqlActivityReportDbVersionUpdater_2_3_0_0 : SqlActivityReportDbVersionUpdater_2_3_0_0
    {
        public MsSqlActivityReportDbVersionUpdater_2_3_0_0(string upgradeScript)
        {
            // The trailing space before the closing quote keeps @LastGroupId and "order by" apart
            // once the two strings are joined.
            CreateGetScript = batchSize => string.Format("select top {0} ReportId, GroupId, Name, Other from Ar_Group where ReportId=@ReportId and GroupId>@LastGroupId ", batchSize) +
                "order by GroupId";
            UpgradeScript = upgradeScript;

            PatchUpperKeyScript = "update Ar_CommonGroup set UpperKey = left(UpperKey, 400);" +
                "update Ar_CommonGroupList set UpperKey = left(UpperKey, 400)";
        }
    }
}
