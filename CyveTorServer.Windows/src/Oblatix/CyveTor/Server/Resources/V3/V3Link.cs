namespace Oblatix.CyveTor.Server.Resources.V3
{
	/// <summary>
	/// Keyed by relation in V3HomeResource, so it carries only the address.
	/// </summary>
	public class V3Link
	{
		public V3Link(string href)
		{
			Href = href;
		}

		public string Href { get; }
	}
}
