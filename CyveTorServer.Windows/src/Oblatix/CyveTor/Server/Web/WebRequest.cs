using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Server.Handlers.Api;

namespace Oblatix.CyveTor.Server.Web
{
	public class WebRequest : IWebRequest
	{
		private readonly IHttpContextAccessor _httpContextAccessor;

		public WebRequest(IHttpContextAccessor httpContextAccessor)
		{
			_httpContextAccessor = httpContextAccessor;
		}

		/// <summary>
		/// Parsed from the Accept header on every access. Needs a current request.
		/// </summary>
		public int ApiVersion => ApiHelper.GetApiVersion(_httpContextAccessor.HttpContext.Request);
	}
}
