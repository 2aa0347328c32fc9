using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Storage.DocumentDb;

namespace Oblatix.CyveTor.Server.SharedReports
{
    public class SharedReportsDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public SharedReportsDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
        }

        // The shared report with the hash, or null.
        public async Task<SharedReport> GetSharedReportByHashAsync(string hash, CancellationToken cancellationToken)
        {
            var document = await _documentDatabase.GetAsync("SharedReport", hash, cancellationToken).ConfigureAwait(false);
            // The hash is looked up as the document id, as given. Member names match without
            // regard to case.
            return document == null ? null : JsonConvert.DeserializeObject<SharedReport>(document.Content);
        }
    }
}
