namespace Oblatix.CyveTor.Shared
{
	/// <summary>
	/// GlobalAppSettings asks sources in order, and a null value means the key is absent.
	/// </summary>
	public interface ISettingsSource
	{
		DynamicSettings Settings { get; }
	}
}
