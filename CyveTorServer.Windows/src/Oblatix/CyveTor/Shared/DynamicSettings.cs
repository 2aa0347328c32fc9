using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Shared
{
	/// <summary>Settings as dotted keys ("document.database.connectionString"); a nested JSON object becomes such keys.</summary>
	public class DynamicSettings
	{
		/// <summary>
		/// Keys ignore case, so "Document.Database" and "document.database" are the same setting.
		/// </summary>
		private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public DynamicSettings()
		{
		}

		public DynamicSettings(string json)
		{
			// JObject.Parse throws when the text is not a JSON object.
			Add(null, JObject.Parse(json));
		}

		public DynamicSettings Update(string key, string value)
		{
			_values[key] = value;
			return this;
		}

		public string GetValue(string key)
		{
			return _values.TryGetValue(key, out string value) ? value : null;
		}

		/// <summary>
		/// {"a":{"b":5,"c":null}} yields only "a.b" = "5". A JSON null adds no key, so GetValue
		/// returns null for it.
		/// </summary>
		private void Add(string prefix, JToken token)
		{
			if (token is JObject jObject)
			{
				foreach (var property in jObject.Properties())
				{
					Add(prefix == null ? property.Name : $"{prefix}.{property.Name}", property.Value);
				}
			}
			else if (token.Type != JTokenType.Null)
			{
				// Strings are stored without quotes. Other values are stored as compact JSON, e.g.
				// [1,2].
				_values[prefix] = token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
			}
		}
	}
}
