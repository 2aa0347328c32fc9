using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Server.Migrator.Migration;
using CyveTor.Tests.Shared;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared;
using Server.Shell;
using Xunit;
using MigratorSettings = CyveTor.Server.Migrator.Infrastructure.Settings.DynamicSettings;

namespace CyveTor.Server.Tests
{
	/// <summary>A fresh PostgreSQL database and the server started on it as Program composes it.</summary>
	public sealed class ServerOnDatabase : TestPostgreSqlDatabase
	{
		private WebHostController _webHostController;

		/// <summary>
		/// With migrated set, the database is first filled by migrating the sample legacy database;
		/// otherwise the server starts on an empty database and creates its own tables.
		/// </summary>
		public ServerOnDatabase(bool migrated)
		{
			if (migrated)
			{
				string legacyPath = Path.Combine(Path.GetTempPath(), $"{Name}.db");
				// The sample is built without the duplicate-key timeline, so the migrator is
				// expected to report Success.
				LegacyDatabaseBuilder.Create(legacyPath, false);
				var settings = new MigratorSettings(LegacyDatabaseBuilder.CreateSettingsJson(legacyPath, "PostgreSql", ConnectionString), s => { });
				Assert.Equal(MigratorResult.Success, new ServerMigrator(settings).Execute(false));
				File.Delete(legacyPath);
			}

			var globalAppSettings = new GlobalAppSettings();
			// Documents and timelines share the one test database. Port 0 lets the system pick a
			// free port, and Start returns the address actually bound, so tests use Address
			// instead of a fixed URL.
			globalAppSettings.AddSource(new MemorySettingsSource(new DynamicSettings()
				.Update("document.database.type", "PostgreSql").Update("document.database.connectionString", ConnectionString)
				.Update("timeline.database.type", "PostgreSql").Update("timeline.database.connectionString", ConnectionString)
				.Update("server.urls", "http://127.0.0.1:0")));
			_webHostController = new WebHostController(globalAppSettings, () => TimeSpan.Zero);
			_webHostController.Initialize();
			Address = _webHostController.Start(false, new ServerStartupArguments(new[] { "-console" }), CancellationToken.None);
		}

		public string Address { get; }

		public string[] RegistryKeys()
		{
			return QueryStrings("select RegistryKey from Registry order by RegistryKey");
		}

		public async Task<(HttpStatusCode Status, string Body, HttpResponseMessage Response)> GetHomeAsync(string account, string accept)
		{
			using (var client = new HttpClient())
			{
				var request = new HttpRequestMessage(HttpMethod.Get, Address + "/");
				request.Headers.Add("Accept", accept);
				// A null account sends no account header; the home page answers that with
				// Unauthorized.
				if (account != null)
				{
					request.Headers.Add("X-Windows-Account", account);
				}

				// The response is returned too so callers can read its headers, such as
				// WWW-Authenticate.
				var response = await client.SendAsync(request);
				return (response.StatusCode, await response.Content.ReadAsStringAsync(), response);
			}
		}

		public override void Dispose()
		{
			// The server is stopped before the base class disposes the database it runs on.
			_webHostController.Stop();
			base.Dispose();
		}
	}

	/// <summary>
	/// xUnit builds one instance per test class and shares it across that class's tests, so they
	/// see each other's data changes.
	/// </summary>
	public sealed class MigratedServer : IDisposable
	{
		public ServerOnDatabase Server { get; } = new ServerOnDatabase(true);

		public void Dispose() => Server.Dispose();
	}

	public class HomeTests : IClassFixture<MigratedServer>
	{
		private readonly ServerOnDatabase _server;

		public HomeTests(MigratedServer migratedServer)
		{
			_server = migratedServer.Server;
		}

		[Fact]
		public async Task StartsOnAnEmptyDatabaseCreatingItsTablesAndServesHome()
		{
			// This test needs an unmigrated database, so it starts its own server instead of using
			// the shared fixture.
			using (var server = new ServerOnDatabase(false))
			{
				Assert.StartsWith("http://127.0.0.1:", server.Address);
				// Starting on an empty database applies every document schema version in turn, and
				// each version leaves its own registry key.
				Assert.Equal(new[] { "DatabaseVersion/Document/1.0.0.0", "DatabaseVersion/Document/1.0.1.0", "DatabaseVersion/Document/1.0.2.0",
					"DatabaseVersion/Document/1.0.3.0", "DatabaseVersion/Document/1.0.4.0", "DatabaseVersion/Sequence/1.0.0.0",
					"DatabaseVersion/Timeline/1.0.0.0" }, server.RegistryKeys());

				// Only a user who may set server settings gets the Home page: carol is made the administrator.
				server.Execute(@"insert into Document (DocumentType, Id, Key, IndexValue, Timestamp, Content) values "
					+ @"('User', '1', 'Windows/CORP\carol', null, '1', '{""username"":""CORP\\carol""}'), ('ServerRoleMember', '1,0,0,1', '1,0,0,1', '1,0,0', '1', '{}')");
				// The account is given in the same DOMAIN\name form as the user document's key.
				var (status, body, _) = await server.GetHomeAsync(@"CORP\carol", "text/html");

				Assert.Equal(HttpStatusCode.OK, status);
				Assert.Contains("Signed in as <strong id=\"currentUser\">CORP", body);
				Assert.Contains("<span id=\"timelinesPublished\">false</span>", body);
			}
		}

		[Fact]
		public void StartsOnAMigratedDatabaseWithoutUpgrading()
		{
			// The migrated database goes straight to the latest document version, so only that
			// version's key is present.
			Assert.Equal(new[] { "DatabaseVersion/Document/1.0.4.0", "DatabaseVersion/Sequence/1.0.0.0", "DatabaseVersion/Timeline/1.0.0.0" },
				_server.RegistryKeys());
		}

		/// <summary>
		/// In the sample data, user 1 holds server role 1 and gets the HTML page with the settings.
		/// User 2 holds role 2, is refused the HTML page, and still gets the JSON link documents.
		/// firstDayOfWeek 1 comes from the legacy server settings.
		/// </summary>
		[Theory]
		[InlineData(@"CORP\alice", "text/html", HttpStatusCode.OK, new[] { "<strong id=\"currentUser\">Alice Smith</strong>",
			"<span id=\"roles\">SetServerSettings</span>", "<span id=\"timelinesPublished\">true</span>", "&quot;firstDayOfWeek&quot;:1" })]
		[InlineData(@"CORP\bob", "text/html", HttpStatusCode.Forbidden, new string[0])]
		[InlineData(null, "text/html", HttpStatusCode.Unauthorized, new string[0])]
		[InlineData(@"CORP\bob", "application/vnd.cyvetor.v2+json", HttpStatusCode.OK, new[] { "{\"links\":[{\"rel\":\"self\",\"href\":\"{address}/\"}]}" })]
		[InlineData(@"CORP\bob", "application/vnd.cyvetor.v3+json", HttpStatusCode.OK, new[] { "{\"_links\":{\"self\":{\"href\":\"{address}/\"}}}" })]
		public async Task HomeAnswersAsTheUserAndRequestAskFor(string account, string accept, HttpStatusCode expectedStatus, string[] expectedContents)
		{
			var (status, body, response) = await _server.GetHomeAsync(account, accept);

			Assert.Equal(expectedStatus, status);
			// {address} stands for the bound address, which is known only after start because the
			// port is picked then.
			Assert.All(expectedContents, c => Assert.Contains(c.Replace("{address}", _server.Address), body));
			// An unauthenticated request must offer exactly one challenge, Negotiate.
			if (status == HttpStatusCode.Unauthorized)
			{
				Assert.Equal("Negotiate", response.Headers.WwwAuthenticate.Single().Scheme);
			}
		}
	}
}
