using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Settings
{
	public interface IServerSettingsService
	{
		/// <summary>
		/// ServerSettingsService returns defaults, never null, when nothing is stored.
		/// </summary>
		Task<ServerSettings> GetAsync(CancellationToken cancellationToken);
	}
}
