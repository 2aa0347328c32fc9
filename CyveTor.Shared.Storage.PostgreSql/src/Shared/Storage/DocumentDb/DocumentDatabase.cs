using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.DocumentDb
{
    /// <summary>The documents of one database; each call runs on its own connection.</summary>
    public class DocumentDatabase
    {
        private readonly ISqlDatabaseProvider _databaseProvider;
        private readonly SqlDocumentDatabase _sqlDocumentDatabase;
        private readonly string _connectionString;

        public DocumentDatabase(ISqlDatabaseProvider databaseProvider, SqlDocumentDatabase sqlDocumentDatabase, string connectionString)
        {
            _databaseProvider = databaseProvider;
            _sqlDocumentDatabase = sqlDocumentDatabase;
            _connectionString = connectionString;
        }

        public Task<Document[]> QueryAsync(DocumentQuery query, CancellationToken cancellationToken)
        {
            return RunAsync(c => _sqlDocumentDatabase.QueryAsync(c, query, cancellationToken), cancellationToken);
        }

        /// <summary>The document, null when there is none.</summary>
        public async Task<Document> GetAsync(string documentType, string id, CancellationToken cancellationToken)
        {
            var documents = await QueryAsync(new DocumentQuery(documentType) { Ids = new[] { id } }, cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws when two documents of the type share the Id.
            return documents.SingleOrDefault();
        }

        public Task<int> CountAsync(DocumentQuery query, CancellationToken cancellationToken)
        {
            return RunAsync(c => _sqlDocumentDatabase.CountAsync(c, query, cancellationToken), cancellationToken);
        }

        /// <summary>False when a document of the type has the document's Id or Key.</summary>
        public async Task<bool> CreateAsync(Document document, CancellationToken cancellationToken)
        {
            try
            {
                // The lambda returns true only to fit RunAsync's Task<T>.
                await RunAsync(async c =>
                {
                    // CreateAsync sets Key, Timestamp and UpdatedUtcTime on the given document.
                    await _sqlDocumentDatabase.CreateAsync(c, document, cancellationToken).ConfigureAwait(false);
                    return true;
                }, cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex) when (_databaseProvider.GetExceptionType(ex) == SqlDatabaseExceptionType.UniqueKeyViolation)
            {
                return false;
            }
        }

        /// <summary>False when the stored document has another Timestamp than the document's, or does not exist.</summary>
        public Task<bool> UpdateAsync(Document document, CancellationToken cancellationToken)
        {
            // Pass the Timestamp from a read. A null Timestamp updates whatever is stored.
            return RunAsync(c => _sqlDocumentDatabase.UpdateAsync(c, document, cancellationToken), cancellationToken);
        }

        public Task<int> DeleteAsync(DocumentQuery query, CancellationToken cancellationToken)
        {
            return RunAsync(c => _sqlDocumentDatabase.DeleteAsync(c, query, cancellationToken), cancellationToken);
        }

        public Task<int> GetNextIdAsync(string documentType, CancellationToken cancellationToken)
        {
            return RunAsync(c => _sqlDocumentDatabase.GetNextIdAsync(c, documentType, cancellationToken), cancellationToken);
        }

        private async Task<T> RunAsync<T>(Func<IDatabaseQueryable, Task<T>> action, CancellationToken cancellationToken)
        {
            // Awaiting inside the using keeps the connection open until the action finishes. It is
            // disposed even when the action throws.
            using (var connection = await _databaseProvider.GetDatabase(_connectionString).OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return await action(connection).ConfigureAwait(false);
            }
        }
    }
}
