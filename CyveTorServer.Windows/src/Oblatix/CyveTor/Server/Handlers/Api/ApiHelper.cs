using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Handlers.Api
{
	/// <summary>An API request asks for the API's media type in its Accept header: application/vnd.cyvetor.v{version}+json.</summary>
	public static class ApiHelper
	{
		private static readonly Regex ApiMediaType = new Regex(@"^application/vnd\.cyvetor\.v(\d+)\+json$", RegexOptions.IgnoreCase);

		public static bool IsApiRequest(HttpRequest request)
		{
			return GetApiVersion(request) != 0;
		}

		/// <summary>The API version that the request asks for; 0 when it is no API request.</summary>
		public static int GetApiVersion(HttpRequest request)
		{
			// Takes the first matching Accept entry in header order, ignoring quality values. For
			// example, application/vnd.cyvetor.v3+json gives 3.
			return request.GetTypedHeaders().Accept
				.Select(m => ApiMediaType.Match(m.MediaType.Value ?? ""))
				.Where(m => m.Success)
				.Select(m => int.Parse(m.Groups[1].Value))
				.FirstOrDefault();
		}
	}
}
