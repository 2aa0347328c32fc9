using System.IO;

namespace Oblatix.CyveTor.Shared
{
	/// <summary>The settings of a JSON file, read when the source is made.</summary>
	public class FileSettingsSource : ISettingsSource
	{
		public FileSettingsSource(string filePath)
		{
			// The file is read once, so later edits to it are not seen by this source.
			Settings = new DynamicSettings(File.ReadAllText(filePath));
		}

		public DynamicSettings Settings { get; }
	}
}
