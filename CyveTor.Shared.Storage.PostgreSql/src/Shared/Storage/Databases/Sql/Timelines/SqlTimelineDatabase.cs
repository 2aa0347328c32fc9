using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb;
using Shared.Storage.Sequences;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines
{
    /// <summary>
    /// Timelines (the "Timeline" documents) and their change logs: the change rows (LastSequence, ContentId) point to
    /// content rows that hold gzip(UTF-8 JSON array of changes), as the migrator writes them.
    /// </summary>
    public class SqlTimelineDatabase : ITimelineDatabase
    {
        /// <summary>
        /// The DocumentType of the timeline documents in the Document table.
        /// </summary>
        private const string TimelineDocumentType = "Timeline";

        private readonly ISqlDatabaseProvider _databaseProvider;
        private readonly ISqlTimelineDatabaseProvider _timelineDatabaseProvider;
        private readonly SqlDocumentDatabase _sqlDocumentDatabase;
        private readonly ChangeLogCache _changeLogCache;
        private readonly TimestampedDocumentWithAgeCache<Timeline> _timelineCache;
        private readonly string _connectionString;

        // The sequence numbers content rows when changes are written; nothing in this build writes changes.
        public SqlTimelineDatabase(IGlobalAppSettingsSnapshot appSettingsSnapshot, ISqlDatabaseProvider databaseProvider,
            ISqlTimelineDatabaseProvider timelineDatabaseProvider, SqlDocumentDatabase sqlDocumentDatabase, ChangeLogCache changeLogCache,
            ISqlSequence sequence, TimestampedDocumentWithAgeCache<Timeline> timelineCache)
        {
            _databaseProvider = databaseProvider;
            _timelineDatabaseProvider = timelineDatabaseProvider;
            _sqlDocumentDatabase = sqlDocumentDatabase;
            _changeLogCache = changeLogCache;
            _timelineCache = timelineCache;
            // Read once here, from the setting "timeline.database.connectionString".
            _connectionString = appSettingsSnapshot.GetConnectionString("Timeline", DatabaseTypes.Other);
        }

        public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // A cached timeline can be up to MaxAge old and may lag newer writes.
            if (_timelineCache.TryGet(timelineKey, out var timeline))
                return timeline;
            // An unknown key gives null. SingleOrDefault throws if two documents share the Id.
            return (await QueryTimelinesAsync(new DocumentQuery(TimelineDocumentType) { Ids = new[] { timelineKey } }, cancellationToken)
                .ConfigureAwait(false)).SingleOrDefault();
        }

        public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
        {
            return QueryTimelinesAsync(new DocumentQuery(TimelineDocumentType), cancellationToken);
        }

        public async Task<TimelineChange[]> GetChangesAsync(string changeLogKey, int fromSequence, CancellationToken cancellationToken)
        {
            // One connection serves the change row query and every content read.
            using (var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The content row that holds fromSequence is the first one whose last sequence is not below it.
                var changeRows = await connection.ExecuteQueryAsync(_timelineDatabaseProvider.GetChangeRowsSql(changeLogKey), new[]
                {
                    DbQueryParameter.Create("FromLastSequence", fromSequence),
                    DbQueryParameter.Create("ToLastSequence", int.MaxValue)
                }, cancellationToken).ConfigureAwait(false);

                var changes = new List<TimelineChange>();
                // Content rows are read in ascending last-sequence order, so an earlier content's
                // changes come first.
                foreach (var contentId in changeRows.OrderBy(r => r[0].AsInt32()).Select(r => r[1].AsInt32()))
                {
                    if (!_changeLogCache.TryGetChanges(changeLogKey, contentId, out var contentChanges))
                    {
                        var content = (byte[])await connection.ExecuteScalarAsync(_timelineDatabaseProvider.GetContentSql(changeLogKey),
                            new[] { DbQueryParameter.Create("ContentId", contentId) }, cancellationToken).ConfigureAwait(false);
                        // A change row without its content fails the whole read rather than
                        // leaving a gap.
                        if (content == null)
                            throw new InvalidOperationException($"Change log {changeLogKey}: content {contentId} missing.");
                        contentChanges = DeserializeChanges(content);
                        // Cached already decompressed, so later reads of this content skip the
                        // gzip and JSON work.
                        _changeLogCache.SetChanges(changeLogKey, contentId, contentChanges);
                    }
                    // Only the first content row can hold changes below fromSequence. For example,
                    // fromSequence 15 over a row holding 11 to 20 keeps 15 to 20.
                    changes.AddRange(contentChanges.Where(c => c.Sequence >= fromSequence));
                }
                return changes.ToArray();
            }
        }

        private async Task<Timeline[]> QueryTimelinesAsync(DocumentQuery query, CancellationToken cancellationToken)
        {
            Document[] documents;
            using (var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                documents = await _sqlDocumentDatabase.QueryAsync(connection, query, cancellationToken).ConfigureAwait(false);
            }

            return documents.Select(d =>
            {
                var timeline = JsonConvert.DeserializeObject<Timeline>(d.Content);
                // Key, Owner and Timestamp come from the document row and override any values in
                // the JSON.
                timeline.Key = d.Id;
                timeline.Owner = d.Owner;
                timeline.Timestamp = d.Timestamp;
                // Every query refreshes the cache, so GetTimelinesAsync also serves later
                // GetTimelineAsync calls.
                _timelineCache.Set(timeline.Key, timeline);
                return timeline;
            }).ToArray();
        }

        private Task<IDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        {
            return _databaseProvider.GetDatabase(_connectionString).OpenConnectionAsync(cancellationToken);
        }

        private static TimelineChange[] DeserializeChanges(byte[] content)
        {
            // Expects gzip over UTF-8 JSON. Content that is not gzip fails here.
            using (var gzip = new GZipStream(new MemoryStream(content), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8))
            {
                return JsonConvert.DeserializeObject<TimelineChange[]>(reader.ReadToEnd());
            }
        }
    }
}
