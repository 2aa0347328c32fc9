using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>
    /// Document 1.0.1.0: ids repeat across document types and GUID ids do not fit varchar(32), so the Id column
    /// takes the key column's type and the primary key becomes (DocumentType, Id).
    /// </summary>
    public class SqlDocumentDbVersionUpdater_1_0_1_0 : ISqlDatabaseVersionUpdater
    {
        private readonly string _keyColumnName;

        public Version Version { get; } = new Version(1, 0, 1, 0);

        public SqlDocumentDbVersionUpdater_1_0_1_0(string keyColumnName)
        {
            _keyColumnName = keyColumnName;
        }

        public async Task UpdateAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
        {
            // Reads the key column's type from the current schema. lower() is used because
            // PostgreSQL stores unquoted names in lower case.
            var keyColumn = (await queryable.ExecuteQueryAsync(
                "select data_type, character_maximum_length from information_schema.columns " +
                "where table_schema = current_schema() and table_name = 'document' and column_name = lower(@KeyColumnName)",
                new[] { DbQueryParameter.Create("KeyColumnName", _keyColumnName) },
                cancellationToken).ConfigureAwait(false));
            // Zero rows means the table document has no such column.
            if (keyColumn.Length != 1)
                throw new InvalidOperationException($"Document column not found: {_keyColumnName}");
            // Example: a "character varying" with length 64 gives "character varying(64)". A type
            // with no length is used as it stands.
            var keyType = keyColumn[0][1] == null ? (string)keyColumn[0][0] : $"{keyColumn[0][0]}({keyColumn[0][1]})";

            // The three statements run in one command, and the primary key is rebuilt after the
            // column type changes.
            await queryable.ExecuteNonQueryAsync(
                $"alter table Document alter column Id type {keyType}; " +
                "alter table Document drop constraint document_pkey; " +
                "alter table Document add constraint document_pkey primary key (DocumentType, Id);",
                null, cancellationToken).ConfigureAwait(false);
        }
    }
}
