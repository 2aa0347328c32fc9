using System;

namespace Oblatix.CyveTor.Shared
{
	/// <summary>
	/// ApplicationSettingsDir stays null until something sets it.
	/// </summary>
	public static class Paths
	{
		/// <summary>The folder of the program's files.</summary>
		public static string ApplicationDir => AppContext.BaseDirectory;

		/// <summary>The folder of the settings file.</summary>
		public static string ApplicationSettingsDir { get; set; }
	}
}
