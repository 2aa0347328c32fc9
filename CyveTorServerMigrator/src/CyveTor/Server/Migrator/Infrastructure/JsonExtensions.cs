using Newtonsoft.Json;

namespace CyveTor.Server.Migrator.Infrastructure
{
    public static class JsonExtensions
    {
        /// <summary>
        /// Uses Json.NET default settings; null gives the text null.
        /// </summary>
        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
