using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace Oblatix.CyveTor.Server.Security
{
	/// <summary>
	/// The operations of the signed-in user: those of the server roles that the user is a member of on the server
	/// ("ServerRoleMember" documents, Id "{ServerRoleId},{ResourceType},{ResourceId},{MemberId}", resource 0,0 = the server).
	/// Role 1 (administrator) may do every operation; role 2 (user) none of them.
	/// </summary>
	public class Authorizer : IAuthorizer
	{
		/// <summary>
		/// Roles not listed here are neither queried nor granted anything.
		/// </summary>
		private static readonly Dictionary<int, Operation[]> OperationsByServerRole = new Dictionary<int, Operation[]>
		{
			[1] = Enum.GetValues<Operation>(),
			[2] = new Operation[0]
		};

		private readonly RequestStore _requestStore;
		private readonly DocumentDatabase _documentDatabase;

		public Authorizer(RequestStore requestStore, DocumentDatabase documentDatabase)
		{
			_requestStore = requestStore;
			_documentDatabase = documentDatabase;
		}

		public async Task<Operation[]> GetAuthorizedOperationsAsync(CancellationToken cancellationToken)
		{
			var user = _requestStore.User;
			// With no user, or a user with id 0, no operations are granted and nothing is queried.
			if (user == null || user.UserId == 0)
			{
				return new Operation[0];
			}

			// One index "{role},0,0" per listed role finds server-wide memberships of all members.
			// They are filtered by member below.
			var query = new DocumentQuery("ServerRoleMember") { Indexes = OperationsByServerRole.Keys.Select(r => $"{r},0,0").ToArray() };
			var members = await _documentDatabase.QueryAsync(query, cancellationToken).ConfigureAwait(false);
			string memberId = user.UserId.ToString(CultureInfo.InvariantCulture);
			return members
				.Select(m => m.Id.Split(','))
				.Where(idParts => idParts[3] == memberId)
				.SelectMany(idParts => OperationsByServerRole[int.Parse(idParts[0], CultureInfo.InvariantCulture)])
				.Distinct()
				.OrderBy(o => o)
				.ToArray();
		}

		public async Task<bool> IsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
		{
			// Queries the database on every call.
			return (await GetAuthorizedOperationsAsync(cancellationToken).ConfigureAwait(false)).Contains(operation);
		}
	}
}
