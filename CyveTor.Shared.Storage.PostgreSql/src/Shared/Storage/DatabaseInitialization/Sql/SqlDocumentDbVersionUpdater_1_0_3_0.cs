using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>
    /// Document 1.0.3.0: the first commit shows only that this step takes the key column's name; it makes sure that
    /// the unique index of a document type's keys exists (the least that its name and argument say).
    /// </summary>
    public class SqlDocumentDbVersionUpdater_1_0_3_0 : ISqlDatabaseVersionUpdater
    {
        private readonly string _keyColumnName;

        public Version Version { get; } = new Version(1, 0, 3, 0);

        public SqlDocumentDbVersionUpdater_1_0_3_0(string keyColumnName)
        {
            _keyColumnName = keyColumnName;
        }

        public Task UpdateAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
        {
            // "if not exists" lets the step run where the index is already there. _keyColumnName
            // goes into the SQL as it stands, so it must be a valid column name.
            return queryable.ExecuteNonQueryAsync(
                $"create unique index if not exists Document_DocumentType_Key on Document (DocumentType, {_keyColumnName})",
                null, cancellationToken);
        }
    }
}
