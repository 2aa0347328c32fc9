namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// Values are looked up by key; what an unknown key returns is up to the implementation.
    /// </summary>
    public interface IGlobalAppSettingsSnapshot
    {
        string GetValue(string key);
    }
}
