using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Security
{
	/// <summary>
	/// The operations of the request's signed-in user, empty when there is none.
	/// </summary>
	public interface IAuthorizer
	{
		Task<Operation[]> GetAuthorizedOperationsAsync(CancellationToken cancellationToken);

		Task<bool> IsAuthorizedAsync(Operation operation, CancellationToken cancellationToken);
	}
}
