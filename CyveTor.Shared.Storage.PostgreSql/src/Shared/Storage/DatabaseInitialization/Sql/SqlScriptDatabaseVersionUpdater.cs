using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>A version step that runs its scripts (none: the step only records the version).</summary>
    public class SqlScriptDatabaseVersionUpdater : ISqlDatabaseVersionUpdater
    {
        private readonly string[] _scripts;

        public Version Version { get; }

        public SqlScriptDatabaseVersionUpdater(Version version, string script = null, string postgreSqlScript = null)
        {
            Version = version;
            // The common script runs before the PostgreSQL one. Null, empty or whitespace scripts
            // are skipped, so a step with neither only records its version.
            _scripts = new[] { script, postgreSqlScript };
        }

        public async Task UpdateAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
        {
            foreach (var script in _scripts)
            {
                if (!string.IsNullOrWhiteSpace(script))
                    await queryable.ExecuteNonQueryAsync(script, null, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
