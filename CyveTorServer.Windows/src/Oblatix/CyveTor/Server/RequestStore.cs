using Shared.Storage.Users;

namespace Oblatix.CyveTor.Server
{
	/// <summary>What the server knows of the current request: the signed-in user (set by <see cref="WebHostController"/>).</summary>
	public class RequestStore
	{
		/// <summary>
		/// Null when no Windows account is authenticated. There is one store per lifetime scope.
		/// </summary>
		public User User { get; set; }
	}
}
