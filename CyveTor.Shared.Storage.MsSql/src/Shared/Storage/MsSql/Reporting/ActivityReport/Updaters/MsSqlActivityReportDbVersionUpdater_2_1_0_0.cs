using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.MsSql.Reporting.ActivityReport.Updaters
{
    public class MsSqlActivityReportDbVersionUpdater_2_1_0_0 : SqlActivityReportDbVersionUpdater_2_1_0_0
    {
        public MsSqlActivityReportDbVersionUpdater_2_1_0_0(string upgradeScript)
        {
            // Keyset paging: each batch returns at most batchSize rows with CommonId above the
            // last one seen, in CommonId order.
            CreateGetScript = (batchSize, tableName) => string.Format("select top {0} CommonId, [Key] from {1} where CommonId > @LastCommonId order by CommonId", batchSize, tableName);
            UpgradeScript = upgradeScript;
        }
    }
}
