using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironmentDatabase
    {
        private readonly TimelineDocumentDatabase _documentDatabase;

        public TimelineEnvironmentDatabase(TimelineDocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
        }

        // The environment with the id, or null.
        public async Task<TimelineEnvironment> GetAsync(string environmentId, CancellationToken cancellationToken)
        {
            // A null id returns null without querying the document store.
            if (environmentId == null)
            {
                return null;
            }

            var document = await _documentDatabase.GetAsync("TimelineEnvironment", environmentId, cancellationToken).ConfigureAwait(false);
            // A missing document gives null; otherwise its content is parsed as JSON with Json.NET
            // default settings.
            return document == null ? null : JsonConvert.DeserializeObject<TimelineEnvironment>(document.Content);
        }
    }
}
