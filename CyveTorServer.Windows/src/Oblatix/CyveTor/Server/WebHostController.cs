using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Server.Shell;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.Databases;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Users;

namespace Oblatix.CyveTor.Server
{
	/// <summary>
	/// Composes and hosts the server: the Autofac container with the Document and Timeline databases that the settings
	/// choose, brought to their current version, the services that the controllers take, and the MVC app with its views.
	/// </summary>
	public class WebHostController
	{
		/// <summary>
		/// Each name gives its setting "{name}.database.type", for example
		/// "timeline.database.type". Providers register in this order.
		/// </summary>
		private static readonly string[] DatabaseNames = { "Document", "Timeline" };

		private readonly GlobalAppSettings _globalAppSettings;
		private readonly Func<TimeSpan> _getAppElapsedTime;
		private WebApplication _webApplication;

		public WebHostController(GlobalAppSettings globalAppSettings, Func<TimeSpan> getAppElapsedTime)
		{
			_globalAppSettings = globalAppSettings;
			_getAppElapsedTime = getAppElapsedTime;
		}

		public void Initialize()
		{
			// The log goes under the temp folder of the account that runs the server.
			ApplicationLog.Initialize(Path.Combine(Path.GetTempPath(), "CyveTor", "Server", "Logs", "Server.log"));
			ApplicationLog.WriteInfo("Initialized; host: {0}.", HostEnvironment.Type);
		}

		/// <summary>A service starts in the system folder; the server works in its own.</summary>
		public void ResetWorkingDirectory()
		{
			Directory.SetCurrentDirectory(Paths.ApplicationDir);
		}

		/// <summary>Starts serving; returns the address served, or null when canceled before.</summary>
		public string Start(bool writeToConsole, ServerStartupArguments startupArguments, CancellationToken cancellationToken)
		{
			ApplicationLog.WriteInfo("Starting; arguments: {0}", startupArguments?.Arguments);
			var appSettingsSnapshot = _globalAppSettings.GetSnapshot();

			var builder = WebApplication.CreateBuilder(new WebApplicationOptions
			{
				ApplicationName = typeof(WebHostController).Assembly.GetName().Name,
				ContentRootPath = Paths.ApplicationDir
			});
			// "server.urls" are the addresses to listen on. Start returns the first one bound.
			builder.WebHost.UseUrls(appSettingsSnapshot.GetValue("server.urls"));
			// Only warnings and errors are logged, and only errors from data protection.
			builder.Logging.SetMinimumLevel(LogLevel.Warning);
			builder.Logging.AddFilter("Microsoft.AspNetCore.DataProtection", LogLevel.Error);
			// Autofac builds the container from this snapshot, taken once per Start, so setting
			// changes need a restart.
			builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory(c => RegisterServices(c, appSettingsSnapshot)));
			builder.Services.AddHttpContextAccessor();
			// Windows account authentication is the default scheme.
			builder.Services.AddAuthentication(WindowsAccountAuthenticationHandler.SchemeName)
				.AddScheme<AuthenticationSchemeOptions, WindowsAccountAuthenticationHandler>(WindowsAccountAuthenticationHandler.SchemeName, null);
			builder.Services.AddAuthorization();
			// Adds this assembly's controllers and views whatever the entry assembly is.
			builder.Services.AddControllersWithViews().AddApplicationPart(typeof(WebHostController).Assembly);

			_webApplication = builder.Build();

			if (writeToConsole)
			{
				ConsoleWriter.Info("Updating databases...");
			}

			// Databases reach their current version before any request is served. Cancellation
			// returns null before the pipeline is set up, and Stop still disposes the built app.
			_webApplication.Services.GetRequiredService<DatabaseUpdateRunner>().UpdateAllAsync(cancellationToken).GetAwaiter().GetResult();
			if (cancellationToken.IsCancellationRequested)
			{
				return null;
			}

			// Order matters. Authentication sets context.User, SetRequestUserAsync puts it into
			// RequestStore, and authorization runs after both.
			_webApplication.UseAuthentication();
			_webApplication.Use(SetRequestUserAsync);
			_webApplication.UseAuthorization();
			_webApplication.MapControllers();
			_webApplication.StartAsync(cancellationToken).GetAwaiter().GetResult();

			// The first address actually bound.
			string address = _webApplication.Urls.First();
			ApplicationLog.WriteInfo("Started in {0}; listening on {1}.", _getAppElapsedTime(), address);
			if (writeToConsole)
			{
				ConsoleWriter.Info($"Listening on {address}");
			}

			return address;
		}

		public void Stop()
		{
			// Stop before Start, or a second Stop, does nothing.
			if (_webApplication == null)
			{
				return;
			}

			_webApplication.StopAsync().GetAwaiter().GetResult();
			_webApplication.DisposeAsync().AsTask().GetAwaiter().GetResult();
			_webApplication = null;
			ApplicationLog.WriteInfo("Stopped.");
		}

		private static void RegisterServices(ContainerBuilder builder, IGlobalAppSettingsSnapshot appSettingsSnapshot)
		{
			builder.RegisterInstance(appSettingsSnapshot).As<IGlobalAppSettingsSnapshot>();

			foreach (var databaseName in DatabaseNames)
			{
				CreateDatabaseServiceProvider(appSettingsSnapshot, databaseName).RegisterServices(builder);
			}

			// One RequestStore per request scope, so Authorizer reads the user that the middleware
			// set for the same request.
			builder.RegisterType<RequestStore>().InstancePerLifetimeScope();
			builder.RegisterType<WebRequest>().As<IWebRequest>().InstancePerLifetimeScope();
			builder.RegisterType<Uris>().As<IUris>().InstancePerLifetimeScope();
			builder.RegisterType<Authorizer>().As<IAuthorizer>().InstancePerLifetimeScope();
			// Single instances live for the whole host and so cannot take per-request services.
			builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
			builder.RegisterType<ServerSettingsService>().As<IServerSettingsService>().SingleInstance();
			builder.RegisterType<CommonReportingQueries>().SingleInstance();

			// Shared reports
			builder.RegisterType<Oblatix.CyveTor.Server.SharedReports.SharedReportsDatabase>().SingleInstance();
			builder.RegisterType<global::Shared.Storage.Reporting.ReportQueries.Tags.TagReports>().SingleInstance();
			builder.RegisterType<Oblatix.CyveTor.Server.Handlers.WebSite.Analytics.AnalyticsService>().SingleInstance();
			builder.RegisterType<Oblatix.CyveTor.Shared.CyveTorGrammar.MTGrammarWrapper>().SingleInstance();
			builder.RegisterType<Oblatix.CyveTor.Server.Handlers.WebSite.Analytics.TimeSheet.TimeSheetActivityReader>().SingleInstance();
			builder.RegisterType<global::Shared.Storage.Timelines.TimelineService>().As<global::Shared.Storage.Timelines.ITimelineService>().SingleInstance();
			builder.RegisterType<global::Shared.Storage.Timelines.Diagnostics.TimelineEnvironmentDatabase>().SingleInstance();
		}

		/// <summary>The [DatabaseServiceProvider] class for the database whose type setting "{name}.database.type" gives.</summary>
		private static IDatabaseServiceProvider CreateDatabaseServiceProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot, string databaseName)
		{
			// The first letter is lower-cased. For example, "Document" gives
			// "document.database.type".
			string settingKey = $"{char.ToLowerInvariant(databaseName[0])}{databaseName.Substring(1)}.database.type";
			string databaseType = appSettingsSnapshot.GetValue(settingKey);

			var serverAssembly = typeof(WebHostController).Assembly;
			// Looks through the server assembly and every assembly it references. The first type
			// whose attribute names this database, and the setting's type in any case, wins.
			var providerType = serverAssembly.GetReferencedAssemblies().Select(Assembly.Load).Append(serverAssembly)
				.SelectMany(a => a.GetTypes())
				.FirstOrDefault(t => t.GetCustomAttribute<DatabaseServiceProviderAttribute>() is DatabaseServiceProviderAttribute attribute &&
					attribute.DatabaseName == databaseName && attribute.DatabaseType.EqualsIgnoringCase(databaseType));
			if (providerType == null)
			{
				// Without a matching provider the server does not start, and the message names the
				// setting.
				throw new InvalidOperationException($"No {databaseName} database of type '{databaseType}' (setting {settingKey}).");
			}

			// The provider needs a public parameterless constructor.
			return (IDatabaseServiceProvider)Activator.CreateInstance(providerType);
		}

		/// <summary>The signed-in Windows account's User document ("Windows/{account}"); an unknown account is a user without roles.</summary>
		private static async System.Threading.Tasks.Task SetRequestUserAsync(HttpContext context, Func<System.Threading.Tasks.Task> next)
		{
			// Anonymous requests leave RequestStore.User null.
			string account = context.User.Identity?.IsAuthenticated == true ? context.User.Identity.Name : null;
			if (account != null)
			{
				var user = await context.RequestServices.GetRequiredService<IUserDatabase>().GetUserByKeyAsync($"Windows/{account}", context.RequestAborted);
				// An account without a stored user gets an unsaved User with only username and
				// key. Authorizer grants it nothing unless its id is a member.
				context.RequestServices.GetRequiredService<RequestStore>().User = user ?? new User { Username = account, Key = $"Windows/{account}" };
			}

			// The rest of the pipeline always runs, signed in or not.
			await next();
		}
	}
}
