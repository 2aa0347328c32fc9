using System;
using System.Collections.Generic;

namespace Shared.Storage.DocumentCaching
{
    /// <summary>Documents (which carry their timestamp) by key, each kept for MaxAge after it was read.</summary>
    public class TimestampedDocumentWithAgeCache<T> where T : class
    {
        private readonly Dictionary<string, Tuple<T, DateTime>> _documents = new Dictionary<string, Tuple<T, DateTime>>();

        public TimeSpan MaxAge { get; } = TimeSpan.FromSeconds(10);

        /// <summary>The document when it was set less than MaxAge ago.</summary>
        public bool TryGet(string key, out T document)
        {
            lock (_documents)
            {
                // Age counts from Set, not from the document's own timestamp. An entry set at t is
                // served until t + 10 s.
                if (_documents.TryGetValue(key, out var entry) && DateTime.UtcNow - entry.Item2 < MaxAge)
                {
                    document = entry.Item1;
                    return true;
                }
                // A stale entry is dropped when it is found on a miss.
                _documents.Remove(key);
                document = null;
                return false;
            }
        }

        public void Set(string key, T document)
        {
            lock (_documents)
            {
                _documents[key] = Tuple.Create(document, DateTime.UtcNow);
            }
        }
    }
}
