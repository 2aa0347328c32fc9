using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.DocumentDb
{
    /// <summary>Reads and writes documents through a provider's SQL on a given connection or transaction.</summary>
    public class SqlDocumentDatabase
    {
        private readonly ISqlDocumentDatabaseProvider _provider;
        private readonly ISqlSequence _sequence;

        public SqlDocumentDatabase(ISqlDocumentDatabaseProvider provider, ISqlSequence sequence)
        {
            _provider = provider;
            _sequence = sequence;
        }

        public async Task<Document[]> QueryAsync(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            // Checked before any SQL is built, so providers never see an empty filter array.
            if (query.MatchesNothing)
                return new Document[0];
            var rows = await queryable.ExecuteQueryAsync(_provider.QuerySql(query), CreateQueryParameters(query), cancellationToken).ConfigureAwait(false);
            // QuerySql must return Id, Key, IndexValue, Owner, UpdatedUtcTime, Timestamp, Content
            // in this order. UpdatedUtcTime is round-trip ("o") text and is parsed back as UTC.
            return rows.Select(r => new Document
            {
                DocumentType = query.DocumentType,
                Id = (string)r[0],
                Key = (string)r[1],
                IndexValue = (string)r[2],
                Owner = (string)r[3],
                UpdatedUtcTime = r[4] == null ? (DateTime?)null
                    : DateTime.Parse((string)r[4], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                Timestamp = (string)r[5],
                Content = (string)r[6]
            }).ToArray();
        }

        public async Task<int> CountAsync(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            if (query.MatchesNothing)
                return 0;
            // A null count throws, and a long count is narrowed to int.
            return (await queryable.ExecuteScalarAsync(_provider.CountSql(query), CreateQueryParameters(query), cancellationToken).ConfigureAwait(false)).AsInt32();
        }

        /// <summary>Sets the document's new Timestamp and UpdatedUtcTime (and a new Key when it has none).</summary>
        public async Task CreateAsync(IDatabaseQueryable queryable, Document document, CancellationToken cancellationToken)
        {
            // The timestamp and key are set on the document only after the insert succeeds, so a
            // failed create leaves the document unchanged.
            var timestamp = CreateTimestamp();
            var updatedUtcTime = DateTime.UtcNow;
            // A document without a Key gets a new GUID in "D" form: 36 characters with hyphens.
            var key = document.Key ?? Guid.NewGuid().ToString();
            // Content goes as a JsonDocument, which DbTypeMap leaves to the driver. Invalid JSON
            // throws before the insert.
            await queryable.ExecuteNonQueryAsync(_provider.CreateDocumentSql(), new[]
            {
                DbQueryParameter.Create("Id", document.Id),
                DbQueryParameter.Create("Key", key),
                DbQueryParameter.Create("IndexValue", document.IndexValue),
                DbQueryParameter.Create("Owner", document.Owner),
                DbQueryParameter.Create("Timestamp", timestamp),
                DbQueryParameter.Create("Content", JsonDocument.Parse(document.Content)),
                DbQueryParameter.Create("DocumentType", document.DocumentType),
                DbQueryParameter.Create("UpdatedUtcTime", updatedUtcTime.ToString("o"))
            }, cancellationToken).ConfigureAwait(false);
            document.Key = key;
            document.Timestamp = timestamp;
            document.UpdatedUtcTime = updatedUtcTime;
        }

        /// <summary>
        /// Updates the document when its Timestamp is the stored one (any, when it has none) and sets its new Timestamp;
        /// false when the stored document has another timestamp or does not exist. A null Key keeps the stored key.
        /// </summary>
        public async Task<bool> UpdateAsync(IDatabaseQueryable queryable, Document document, CancellationToken cancellationToken)
        {
            // As in CreateAsync, the new timestamp reaches the document only when a row was
            // updated.
            var newTimestamp = CreateTimestamp();
            var updatedUtcTime = DateTime.UtcNow;
            var parameters = new List<DbQueryParameter>
            {
                DbQueryParameter.Create("IndexValue", document.IndexValue),
                DbQueryParameter.Create("Owner", document.Owner),
                DbQueryParameter.Create("NewTimestamp", newTimestamp),
                DbQueryParameter.Create("Content", JsonDocument.Parse(document.Content)),
                DbQueryParameter.Create("UpdatedUtcTime", updatedUtcTime.ToString("o")),
                DbQueryParameter.Create("Id", document.Id),
                DbQueryParameter.Create("DocumentType", document.DocumentType)
            };
            // Each optional parameter is added together with its SQL switch below, so the names
            // and the SQL stay in step.
            if (document.Key != null)
                parameters.Add(DbQueryParameter.Create("Key", document.Key));
            if (document.Timestamp != null)
                parameters.Add(DbQueryParameter.Create("Timestamp", document.Timestamp));

            var updatedRows = await queryable.ExecuteNonQueryAsync(_provider.UpdateDocumentSql(document.Key != null, document.Timestamp != null),
                parameters.ToArray(), cancellationToken).ConfigureAwait(false);
            // Zero rows means another writer changed the timestamp since the read, or the document
            // does not exist.
            if (updatedRows == 0)
                return false;
            document.Timestamp = newTimestamp;
            document.UpdatedUtcTime = updatedUtcTime;
            return true;
        }

        public Task<int> DeleteAsync(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            if (query.MatchesNothing)
                return Task.FromResult(0);
            return queryable.ExecuteNonQueryAsync(_provider.DeleteDocumentSql(query), CreateQueryParameters(query), cancellationToken);
        }

        /// <summary>The next value of the sequence "Document/{documentType}/Id".</summary>
        public Task<int> GetNextIdAsync(IDatabaseQueryable queryable, string documentType, CancellationToken cancellationToken)
        {
            // Step 1. For example, type "Timeline" uses the sequence "Document/Timeline/Id".
            return _sequence.GetNextValueAsync(queryable, $"Document/{documentType}/Id", 1, false, cancellationToken);
        }

        private static string CreateTimestamp()
        {
            // 32 hex digits without hyphens. A new value on every write makes it a concurrency
            // token.
            return Guid.NewGuid().ToString("N");
        }

        private static DbQueryParameter[] CreateQueryParameters(DocumentQuery query)
        {
            // DocumentType is always first. Other parameters are added only for filters that are
            // set.
            var parameters = new List<DbQueryParameter> { DbQueryParameter.Create("DocumentType", query.DocumentType) };
            AddValues(parameters, "Id", query.Ids);
            AddValues(parameters, "Key", query.Keys);
            AddValues(parameters, "IndexValue", query.Indexes);
            AddValues(parameters, "Owner", query.Owners);
            if (query.Timestamp != null)
                parameters.Add(DbQueryParameter.Create("Timestamp", query.Timestamp));
            return parameters.ToArray();
        }

        private static void AddValues(List<DbQueryParameter> parameters, string name, string[] values)
        {
            // Numbered from 1, so Ids ["a", "b"] give @Id1 = "a" and @Id2 = "b".
            if (values != null)
                parameters.AddRange(values.Select((v, i) => DbQueryParameter.Create($"{name}{i + 1}", v)));
        }
    }
}
