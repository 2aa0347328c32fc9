namespace Oblatix.CyveTor.Server
{
	/// <summary>
	/// The kind of host. Its default value is DebugConsole (0).
	/// </summary>
	public enum HostEnvironmentType
	{
		DebugConsole = 0,
		WindowsService = 1,
		Iis = 2
	}
}
