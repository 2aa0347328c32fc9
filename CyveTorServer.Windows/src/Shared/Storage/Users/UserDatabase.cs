using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Users
{
	public class UserDatabase : IUserDatabase
	{
		private const string DocumentType = "User";
		private readonly DocumentDatabase _documentDatabase;

		public UserDatabase(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;
		}

		public async Task<User[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
		{
			// Ids are formatted with the invariant culture, the same way ToUser parses them back.
			var query = new DocumentQuery(DocumentType) { Ids = userIds.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray() };
			var documents = await _documentDatabase.QueryAsync(query, cancellationToken).ConfigureAwait(false);
			return documents.Select(ToUser).ToArray();
		}

		public async Task<User> GetUserByKeyAsync(string key, CancellationToken cancellationToken)
		{
			var query = new DocumentQuery(DocumentType) { Keys = new[] { key } };
			var documents = await _documentDatabase.QueryAsync(query, cancellationToken).ConfigureAwait(false);
			// No match gives null, and more than one document with the key throws.
			return documents.Select(ToUser).SingleOrDefault();
		}

		private static User ToUser(Document document)
		{
			var user = JsonConvert.DeserializeObject<User>(document.Content);
			// Document ids must be integer text, or int.Parse throws FormatException.
			user.UserId = int.Parse(document.Id, CultureInfo.InvariantCulture);
			user.Key = document.Key;
			return user;
		}
	}
}
