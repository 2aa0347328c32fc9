namespace Oblatix.CyveTor.Server.Links
{
	/// <summary>
	/// A relation and address pair, as listed in the version 2 home links.
	/// </summary>
	public class Link
	{
		public Link(string rel, string href)
		{
			Rel = rel;
			Href = href;
		}

		public string Rel { get; }

		public string Href { get; }
	}
}
