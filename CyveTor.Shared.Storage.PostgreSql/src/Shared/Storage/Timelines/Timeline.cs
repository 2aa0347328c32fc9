using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Storage.Timelines
{
    /// <summary>A "Timeline" document: Key is its Id, Owner its Owner (the owner's user id), the rest its JSON content.</summary>
    public class Timeline
    {
        /// <summary>
        /// Key, Owner and Timestamp are kept out of the JSON content; only the properties without
        /// JsonIgnore are serialized.
        /// </summary>
        [JsonIgnore]
        public string Key { get; set; }

        [JsonIgnore]
        public string Owner { get; set; }

        [JsonIgnore]
        public string Timestamp { get; set; }

        public string EnvironmentId { get; set; }

        public string Name { get; set; }

        public JObject Schema { get; set; }

        public TimelineChangeLog PublicChangeLog { get; set; }
    }
}
