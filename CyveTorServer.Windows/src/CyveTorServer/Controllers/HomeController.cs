/*
 * Serves the root route. Browser requests get the Home view with the user name, authorized
 * operations, trimmed server settings and a timeline flag embedded as JSON text. API requests get
 * a home resource whose type depends on the API version. Every dependency comes through the
 * constructor.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Handlers.Api;
using Oblatix.CyveTor.Server.Host;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.Sandboxing;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Serialization.Json;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries.Tags;

namespace CyveTorServer.Controllers
{
	/// <summary>
	/// Model for the Home view; Settings and TimelinesPublished hold serialized JSON text, not
	/// objects.
	/// </summary>
	public class HomeModel
	{
		public string MainCss { get; set; }

		public string CurrentUser { get; set; }

		public Operation[] Roles { get; set; }

		public string[] JsFileNames { get; set; }

		public string Settings { get; set; }

		public string TimelinesPublished { get; set; }

		public bool IsDemoMode { get; set; }

		public bool IsCyveTorAuthentication { get; set; }
	}

	[Route("")]
	public class HomeController : Controller
	{
		private readonly IWebRequest _request;
		private readonly IServerSettingsService _settingsService;
		private readonly CommonReportingQueries _commonReportingQueries;
		private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
		private readonly IUris _uris;
		private readonly RequestStore _requestStore;
		private readonly IAuthorizer _authorizer;

		public HomeController(IWebRequest request, IServerSettingsService settingsService, CommonReportingQueries commonReportingQueries,
			IGlobalAppSettingsSnapshot appSettingsSnapshot, IUris uris, RequestStore requestStore,
			IAuthorizer authorizer)
		{
			_request = request;
			_settingsService = settingsService;
			_commonReportingQueries = commonReportingQueries;
			_appSettingsSnapshot = appSettingsSnapshot;
			_uris = uris;
			_requestStore = requestStore;
			_authorizer = authorizer;
		}

		[Authorize]
		public async Task<IActionResult> Index()
		{
			bool isApiRequest = ApiHelper.IsApiRequest(HttpContext.Request);
			// API requests skip the settings and reporting queries entirely.
			if (!isApiRequest)
			{
				var settings = await _settingsService.GetAsync(CancellationToken.None);
				// Built from the stored settings with the mailing, active-time and setup sections
				// set to null, so these are left out of the JSON given to the page.
				var settingsForClient = new ServerSettings(settings)
				{
					MailingSettings = null,
					ActiveTimeSettings = null,
					Setup = null
				};

				var model = new HomeModel
				{
					CurrentUser = string.IsNullOrEmpty(_requestStore.User.DisplayName) ? _requestStore.User.Username : _requestStore.User.DisplayName,
					Roles = await _authorizer.GetAuthorizedOperationsAsync(CancellationToken.None),
					Settings = JsonSerializer.Serialize(settingsForClient),
					TimelinesPublished = JsonSerializer.Serialize((await _commonReportingQueries.GetAllTimelinesAsync(CancellationToken.None)).Any()),
					IsDemoMode = _appSettingsSnapshot.DemoEnabled(),
					IsCyveTorAuthentication = _appSettingsSnapshot.CyveTorAuthenticationEnabled()
				};

				// Only users allowed to change server settings get the page; all others receive
				// 403 Forbidden, even though the model has already been built.
				bool setupIsAuthorized = await _authorizer.IsAuthorizedAsync(Operation.SetServerSettings, CancellationToken.None);
				if (!setupIsAuthorized)
				{
					return new StatusCodeResult((int)System.Net.HttpStatusCode.Forbidden);
				}

				return View("Home", model);
			}

			// API version 2 gets HomeResource; every other value gets V3HomeResource.
			return _request.ApiVersion == 2 ? 
				new ObjectResult(HomeResource.Create(_uris)) :
				new ObjectResult(V3HomeResource.Create(_uris));
		}
	}
}
