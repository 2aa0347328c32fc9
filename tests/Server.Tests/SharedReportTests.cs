using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyveTor.Server.Tests
{
	/// <summary>The migrated sample database with two SharedReport documents, added as the README shows.</summary>
	public sealed class SharedReportServer : IDisposable
	{
		/// <summary>
		/// Each instance migrates its own copy of the sample database, separate from the home
		/// tests' server.
		/// </summary>
		public ServerOnDatabase Server { get; } = new ServerOnDatabase(true);

		public SharedReportServer()
		{
			// billableFilterType 0 keeps all activities and 1 keeps only billable ones, as the
			// expected hours show.
			Server.Execute("insert into Document (DocumentType, Id, Key, Timestamp, Content) values " +
				"('SharedReport', 'h-team', 'SharedReport/h-team', '1', '{\"name\":\"Team report\",\"tagCombinations\":[\"Project\",\"Meeting\"],\"billableFilterType\":0}'), " +
				"('SharedReport', 'h-billable', 'SharedReport/h-billable', '1', '{\"name\":\"Billable\",\"tagCombinations\":[\"Project\"],\"billableFilterType\":1}')");
		}

		public async Task<(HttpStatusCode Status, string Body)> GetAsync(string pathAndQuery)
		{
			using (var client = new HttpClient())
			{
				var response = await client.GetAsync(Server.Address + pathAndQuery);
				return (response.StatusCode, await response.Content.ReadAsStringAsync());
			}
		}

		public void Dispose() => Server.Dispose();
	}

	public class SharedReportTests : IClassFixture<SharedReportServer>
	{
		/// <summary>
		/// Seven days; the to day is included as a column.
		/// </summary>
		private const string Week = "from=2026-03-02&to=2026-03-08";
		private readonly SharedReportServer _server;

		public SharedReportTests(SharedReportServer server)
		{
			_server = server;
		}

		/// <summary>
		/// An unknown hash answers Forbidden, not Not Found. A known report with no activity in the
		/// range answers No Content.
		/// </summary>
		[Theory]
		[InlineData("/sharedReport/h-team", HttpStatusCode.OK, "<h1 id=\"title\">Team report</h1>")]
		[InlineData("/sharedReport/unknown", HttpStatusCode.Forbidden, "")]
		[InlineData("/sharedReport/getSharedReport?" + Week + "&groupBy=Day&hash=unknown", HttpStatusCode.Forbidden, "")]
		[InlineData("/sharedReport/getSharedReportTable?" + Week + "&groupBy=Day&hash=unknown&maxResultCount=10", HttpStatusCode.Forbidden, "")]
		[InlineData("/sharedReport/getSharedReportTable?from=2026-04-01&to=2026-04-05&groupBy=Day&hash=h-team&maxResultCount=10", HttpStatusCode.NoContent, "")]
		public async Task AnswersByTheReportsHash(string pathAndQuery, HttpStatusCode expectedStatus, string expectedContent)
		{
			var (status, body) = await _server.GetAsync(pathAndQuery);

			Assert.Equal(expectedStatus, status);
			Assert.Contains(expectedContent, body);
		}

		/// <summary>
		/// Day 1 has 2.5 h of billable ProjectX, Meeting plus 2 h of billable ProjectY, giving 4.5
		/// under Project. Day 2 has 3.5 h of non-billable ProjectX, Meeting, and those hours count
		/// under Project only. Day 5 has 1.25 h tagged Meeting alone. An unknown groupBy falls back
		/// to days, and the other groupings give one column at the start of the week, month or
		/// year.
		/// </summary>
		[Theory]
		[InlineData("h-team", "Day", "2026-03-02,2026-03-03,2026-03-04,2026-03-05,2026-03-06,2026-03-07,2026-03-08", "4.5,3.5,0,0,0,0,0|0,0,0,0,1.25,0,0")]
		[InlineData("h-team", "unknown", "2026-03-02,2026-03-03,2026-03-04,2026-03-05,2026-03-06,2026-03-07,2026-03-08", "4.5,3.5,0,0,0,0,0|0,0,0,0,1.25,0,0")]
		[InlineData("h-team", "Week", "2026-03-02", "8|1.25")]
		[InlineData("h-team", "Month", "2026-03-01", "8|1.25")]
		[InlineData("h-team", "Year", "2026-01-01", "8|1.25")]
		[InlineData("h-team", "None", "2026-03-02", "8|1.25")]
		[InlineData("h-billable", "Day", "2026-03-02,2026-03-03,2026-03-04,2026-03-05,2026-03-06,2026-03-07,2026-03-08", "4.5,0,0,0,0,0,0")]
		public async Task GetSharedReportGivesTheHoursOfEachTagCombinationPerColumn(string hash, string groupBy, string expectedColumns, string expectedHours)
		{
			var (status, body) = await _server.GetAsync($"/sharedReport/getSharedReport?{Week}&groupBy={groupBy}&hash={hash}");

			Assert.Equal(HttpStatusCode.OK, status);
			var report = JObject.Parse(body);
			Assert.Equal(expectedColumns, string.Join(",", report["columns"].Select(c => ((DateTime)c).ToString("yyyy-MM-dd"))));
			Assert.Equal(expectedHours, string.Join("|", report["tagCombinations"].Select(tc => string.Join(",", tc["hours"].Select(h => (double)h)))));
		}

		/// <summary>
		/// Within a day, tags are ordered by hours, most first, and carry their activities' notes.
		/// maxResultCount 1 keeps only the first tag row and marks the table incomplete.
		/// </summary>
		[Theory]
		[InlineData(10, true, "2026-03-02 4.5: ProjectX, Meeting 2.5 Sprint planning; ProjectY 2 |2026-03-03 3.5: ProjectX, Meeting 3.5 ")]
		[InlineData(1, false, "2026-03-02 4.5: ProjectX, Meeting 2.5 Sprint planning")]
		public async Task GetSharedReportTableGivesPerColumnTheTagsByHoursUpToMaxResultCount(int maxResultCount, bool expectedComplete, string expectedGroups)
		{
			var (status, body) = await _server.GetAsync($"/sharedReport/getSharedReportTable?{Week}&groupBy=Day&hash=h-team&maxResultCount={maxResultCount}");

			Assert.Equal(HttpStatusCode.OK, status);
			var table = JObject.Parse(body);
			Assert.Equal(expectedComplete, (bool)table["isComplete"]);
			Assert.Equal(expectedGroups, string.Join("|", table["groups"].Select(g => $"{(DateTime)g["date"]:yyyy-MM-dd} {(double)g["totalHours"]}: "
				+ string.Join("; ", g["tags"].Select(t => $"{t["tagCombination"]} {(double)t["totalHours"]} {t["notes"]}")))));
		}
	}
}
