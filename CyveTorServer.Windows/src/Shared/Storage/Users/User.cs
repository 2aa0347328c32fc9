using Newtonsoft.Json;

namespace Shared.Storage.Users
{
	/// <summary>The "User" document: Id = user id, Key = "Windows/{account}", content {"username","name"}.</summary>
	public class User
	{
		/// <summary>
		/// The id and key live on the document itself, not in its JSON content.
		/// </summary>
		[JsonIgnore]
		public int UserId { get; set; }

		[JsonIgnore]
		public string Key { get; set; }

		public string Username { get; set; }

		[JsonProperty("name")]
		public string DisplayName { get; set; }
	}
}
