using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Storage.DocumentDb;

namespace Oblatix.CyveTor.Server.Settings
{
	public class ServerSettingsService : IServerSettingsService
	{
		private readonly DocumentDatabase _documentDatabase;

		public ServerSettingsService(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;
		}

		/// <summary>The stored server settings; the defaults when none are stored.</summary>
		public async Task<ServerSettings> GetAsync(CancellationToken cancellationToken)
		{
			var document = await _documentDatabase.GetAsync("ServerSettings", "0", cancellationToken).ConfigureAwait(false);
			// Without a document, the defaults apply and the JObject settings are null. Newtonsoft
			// matches stored member names without regard to case.
			return document == null ? new ServerSettings() : JsonConvert.DeserializeObject<ServerSettings>(document.Content);
		}
	}
}
