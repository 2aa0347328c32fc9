using Newtonsoft.Json.Linq;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// One change of a change log: Create has all of the entity's values, Update the new values of the fields
    /// that changed, Delete none (null).
    /// </summary>
    public class TimelineChange
    {
        /// <summary>
        /// Position in the change log; GetChangesAsync filters and orders by it.
        /// </summary>
        public int Sequence { get; set; }

        public TimelineChangeType ChangeType { get; set; }

        public string EntityType { get; set; }

        public int EntityId { get; set; }

        /// <summary>
        /// Null for Delete.
        /// </summary>
        public JObject Values { get; set; }
    }
}
