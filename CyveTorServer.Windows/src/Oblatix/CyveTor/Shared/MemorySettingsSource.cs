namespace Oblatix.CyveTor.Shared
{
	/// <summary>
	/// The settings object is kept as given, so later Update calls on it are seen by snapshots.
	/// </summary>
	public class MemorySettingsSource : ISettingsSource
	{
		public MemorySettingsSource(DynamicSettings settings)
		{
			Settings = settings;
		}

		public DynamicSettings Settings { get; }
	}
}
