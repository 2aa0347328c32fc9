using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
	public interface IUserDatabase
	{
		/// <summary>
		/// The ids come last, as params, so callers can list them inline.
		/// </summary>
		Task<User[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

		Task<User> GetUserByKeyAsync(string key, CancellationToken cancellationToken);
	}
}
