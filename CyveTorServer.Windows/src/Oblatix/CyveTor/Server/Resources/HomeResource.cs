using Oblatix.CyveTor.Server.Links;

namespace Oblatix.CyveTor.Server.Resources
{
	/// <summary>The API home, version 2: {"links":[{"rel":"self","href":...}]}.</summary>
	public class HomeResource
	{
		public Link[] Links { get; set; }

		public static HomeResource Create(IUris uris)
		{
			// AbsoluteUri is the escaped absolute form, trailing slash included.
			return new HomeResource { Links = new[] { new Link("self", uris.Home.AbsoluteUri) } };
		}
	}
}
