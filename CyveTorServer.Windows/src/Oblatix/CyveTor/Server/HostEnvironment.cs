namespace Oblatix.CyveTor.Server
{
	public static class HostEnvironment
	{
		/// <summary>
		/// Which host runs the server. Initialize writes it to the log.
		/// </summary>
		public static HostEnvironmentType Type { get; set; }
	}
}
