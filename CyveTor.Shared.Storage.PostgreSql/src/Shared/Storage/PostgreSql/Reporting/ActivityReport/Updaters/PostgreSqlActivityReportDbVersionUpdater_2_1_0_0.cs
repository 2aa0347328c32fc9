using System.Linq;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport.Updaters
{
    public class PostgreSqlActivityReportDbVersionUpdater_2_1_0_0 : SqlActivityReportDbVersionUpdater_2_1_0_0
    {
        public PostgreSqlActivityReportDbVersionUpdater_2_1_0_0(string upgradeScript)
        {
            // Keyset paging: each batch starts after the last CommonId seen, ordered by CommonId,
            // with at most batchSize rows. tableName and batchSize are placed into the SQL text.
            CreateGetScript = (batchSize, tableName) =>
                $"select CommonId, Key from {tableName} where CommonId > @LastCommonId order by CommonId limit {batchSize}";
            UpgradeScript = upgradeScript;
        }
    }
}
