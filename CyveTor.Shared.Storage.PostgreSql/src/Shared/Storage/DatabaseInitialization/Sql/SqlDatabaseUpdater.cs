using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>
    /// Brings one database to its latest version: its version is the highest among its registry rows
    /// "DatabaseVersion/{DatabaseName}/{version}"; each newer step runs and adds its row, all in one transaction.
    /// </summary>
    public class SqlDatabaseUpdater
    {
        private readonly IDatabaseUpdaterProvider _updaterProvider;
        private readonly ISqlDatabaseRegistryTableProvider _registryTableProvider;
        private readonly ISqlDatabaseVersionUpdater[] _versionUpdaters;

        public string DatabaseName { get; }

        public SqlDatabaseUpdater(string databaseName, IDatabaseUpdaterProvider updaterProvider,
            ISqlDatabaseRegistryTableProvider registryTableProvider, ISqlDatabaseVersionUpdater[] versionUpdaters)
        {
            DatabaseName = databaseName;
            _updaterProvider = updaterProvider;
            _registryTableProvider = registryTableProvider;
            // Steps run in ascending Version, whatever order they were passed in.
            _versionUpdaters = versionUpdaters.OrderBy(u => u.Version).ToArray();
        }

        /// <summary>Returns the versions that it applied.</summary>
        public async Task<Version[]> UpdateAsync(CancellationToken cancellationToken)
        {
            var keyPrefix = $"DatabaseVersion/{DatabaseName}/";
            try
            {
                using (var transaction = await _updaterProvider.StartUpdateAsync(cancellationToken).ConfigureAwait(false))
                {
                    await transaction.ExecuteNonQueryAsync(_registryTableProvider.CreateRegistryTableSql(), null, cancellationToken).ConfigureAwait(false);
                    var keys = await transaction.ExecuteQueryAsync(_registryTableProvider.GetRegistryKeysSql(),
                        new[] { DbQueryParameter.Create("KeyPrefix", keyPrefix) }, cancellationToken).ConfigureAwait(false);
                    // Each key's suffix must parse as a Version, or the whole update fails. With
                    // no rows, Max gives null.
                    var currentVersion = keys
                        .Select(k => Version.Parse(((string)k[0]).Substring(keyPrefix.Length)))
                        .DefaultIfEmpty(null)
                        .Max();

                    // With no recorded version every step runs. Otherwise only steps newer than
                    // the highest recorded one run, so a step added below that version never runs.
                    var applied = _versionUpdaters.Where(u => currentVersion == null || u.Version > currentVersion).ToArray();
                    foreach (var versionUpdater in applied)
                    {
                        await versionUpdater.UpdateAsync(transaction, cancellationToken).ConfigureAwait(false);
                        // The row is written right after its step, in the same transaction. Value
                        // is null, Timestamp is a new GUID, and UpdatedUtcTime is the UTC time in
                        // round-trip format.
                        await transaction.InsertRowsAsync(_registryTableProvider.RegistryTable, new[]
                        {
                            new DbRow(keyPrefix + versionUpdater.Version, null, Guid.NewGuid().ToString("N"), DateTime.UtcNow.ToString("o"))
                        }, cancellationToken).ConfigureAwait(false);
                    }

                    // Commits even when no step applies, which keeps the Registry table creation.
                    transaction.Commit();
                    return applied.Select(u => u.Version).ToArray();
                }
            }
            catch (Exception ex)
            {
                // Every failure, cancellation included, is wrapped with both the registered name
                // and the provider's name.
                throw new InvalidOperationException($"Error updating database {DatabaseName} ({_updaterProvider.DatabaseName}): {ex.Message}", ex);
            }
        }
    }
}
