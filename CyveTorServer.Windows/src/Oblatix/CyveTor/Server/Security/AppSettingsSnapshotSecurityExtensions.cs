using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Security
{
	public static class AppSettingsSnapshotSecurityExtensions
	{
		/// <summary>Setting "cyveTorAuthentication.enabled": users may also sign in with a CyveTor account.</summary>
		public static bool CyveTorAuthenticationEnabled(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
		{
			// Any casing of "true" enables CyveTor sign-in. Any other value does not.
			return appSettingsSnapshot.GetValue("cyveTorAuthentication.enabled").EqualsIgnoringCase("true");
		}
	}
}
