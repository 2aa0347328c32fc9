using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.CyveTor.Server.Serialization.Json
{
	public static class JsonSerializer
	{
		/// <summary>
		/// Camel-case names, so TotalHours is written as totalHours. Dictionary keys are
		/// camel-cased too.
		/// </summary>
		private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
		{
			ContractResolver = new CamelCasePropertyNamesContractResolver()
		};

		public static string Serialize(object value)
		{
			return JsonConvert.SerializeObject(value, Settings);
		}
	}
}
