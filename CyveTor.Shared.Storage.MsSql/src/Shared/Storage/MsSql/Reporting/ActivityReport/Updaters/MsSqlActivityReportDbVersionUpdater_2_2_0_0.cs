using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.MsSql.Reporting.ActivityReport.Updaters
{
    public class MsSqlActivityReportDbVersionUpdater_2_2_0_0 : SqlActivityReportDbVersionUpdater_2_2_0_0
    {
        /// <summary>
        /// Supplies only the upgrade script. No query templates are set here.
        /// </summary>
        public MsSqlActivityReportDbVersionUpdater_2_2_0_0(string upgradeScript)
        {
            UpgradeScript = upgradeScript;
        }
    }
}
