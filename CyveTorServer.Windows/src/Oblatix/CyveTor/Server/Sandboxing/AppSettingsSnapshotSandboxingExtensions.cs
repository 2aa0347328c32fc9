using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Sandboxing
{
	public static class AppSettingsSnapshotSandboxingExtensions
	{
		/// <summary>Setting "demo.enabled": the server runs as a demo.</summary>
		public static bool DemoEnabled(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
		{
			// Any casing of "true" enables the demo. Any other value does not.
			return appSettingsSnapshot.GetValue("demo.enabled").EqualsIgnoringCase("true");
		}
	}
}
