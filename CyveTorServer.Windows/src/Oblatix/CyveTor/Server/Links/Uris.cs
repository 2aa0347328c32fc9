using System;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Links
{
	/// <summary>The server's addresses as the current request reaches it (scheme, host and path base of the request).</summary>
	public class Uris : IUris
	{
		private readonly IHttpContextAccessor _httpContextAccessor;

		public Uris(IHttpContextAccessor httpContextAccessor)
		{
			_httpContextAccessor = httpContextAccessor;
		}

		public Uri Home
		{
			get
			{
				// Needs a current request, since HttpContext is null outside one. The trailing "/"
				// keeps relative paths under the path base.
				var request = _httpContextAccessor.HttpContext.Request;
				return new Uri($"{request.Scheme}://{request.Host}{request.PathBase}/");
			}
		}
	}
}
