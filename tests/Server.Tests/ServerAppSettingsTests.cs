using System.IO;
using Oblatix.CyveTor.Shared;
using Xunit;

namespace CyveTor.Server.Tests
{
	public class ServerAppSettingsTests
	{
		/// <summary>
		/// The rows depend on the setup below: the memory source is added first and the file
		/// second. The default source is asked last, whatever the order it was set in.
		/// </summary>
		[Theory]
		[InlineData("server.urls", "http://127.0.0.1:5080")]            // from the file, nested objects as dotted keys
		[InlineData("SERVER.URLS", "http://127.0.0.1:5080")]            // keys in any case
		[InlineData("document.database.type", "Memory")]               // the memory source before the file
		[InlineData("document.database.connectionString", "Host=db")]  // the file before the default source
		[InlineData("groupReport.enabled", "true")]                     // the default source last
		[InlineData("demo.enabled", "true")]                            // JSON true as text
		[InlineData("server.port", "5080")]                             // numbers as text
		[InlineData("timeline.database.type", null)]                    // missing
		public void TheFirstSourceThatHasAKeyGivesItsValue(string key, string expectedValue)
		{
			string filePath = Path.GetTempFileName();
			File.WriteAllText(filePath, "{\"server\":{\"urls\":\"http://127.0.0.1:5080\",\"port\":5080},\"demo\":{\"enabled\":true}," +
				"\"document\":{\"database\":{\"type\":\"PostgreSql\",\"connectionString\":\"Host=db\"}}}");
			var settings = new GlobalAppSettings();
			settings.AddSource(new MemorySettingsSource(new DynamicSettings().Update("document.database.type", "Memory")));
			settings.AddSource(new FileSettingsSource(filePath));
			settings.SetDefaultSource(new MemorySettingsSource(new DynamicSettings()
				.Update("groupReport.enabled", "true").Update("document.database.connectionString", "default")));
			// The file is deleted before the snapshot is read, so the file rows hold only if its
			// content is loaded by the time the source is added.
			File.Delete(filePath);

			Assert.Equal(expectedValue, settings.GetSnapshot().GetValue(key));
		}
	}
}
