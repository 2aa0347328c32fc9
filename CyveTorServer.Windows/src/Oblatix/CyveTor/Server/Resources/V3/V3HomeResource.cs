using System.Collections.Generic;
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Server.Links;

namespace Oblatix.CyveTor.Server.Resources.V3
{
	/// <summary>The API home, version 3: links by relation, {"_links":{"self":{"href":...}}}.</summary>
	public class V3HomeResource
	{
		/// <summary>
		/// Only System.Text.Json uses this name. A Newtonsoft serialization ignores the attribute.
		/// </summary>
		[JsonPropertyName("_links")]
		public Dictionary<string, V3Link> Links { get; set; }

		public static V3HomeResource Create(IUris uris)
		{
			return new V3HomeResource { Links = new Dictionary<string, V3Link> { ["self"] = new V3Link(uris.Home.AbsoluteUri) } };
		}
	}
}
