using System;
using System.Collections.Generic;

namespace Shared.Storage.Timelines
{
    /// <summary>The decoded changes of change log content rows, which do not change once written.</summary>
    public class ChangeLogCache
    {
        /// <summary>
        /// When this count is reached the whole cache is emptied; single entries are never evicted.
        /// </summary>
        private const int MaxContentCount = 1000;

        private readonly Dictionary<Tuple<string, int>, TimelineChange[]> _changesByContent = new Dictionary<Tuple<string, int>, TimelineChange[]>();

        public bool TryGetChanges(string changeLogKey, int contentId, out TimelineChange[] changes)
        {
            // The cache is registered as a singleton, so every access to the dictionary takes this
            // lock.
            lock (_changesByContent)
            {
                return _changesByContent.TryGetValue(Tuple.Create(changeLogKey, contentId), out changes);
            }
        }

        public void SetChanges(string changeLogKey, int contentId, TimelineChange[] changes)
        {
            lock (_changesByContent)
            {
                // With 1000 entries, even replacing an existing key clears all of them first.
                if (_changesByContent.Count >= MaxContentCount)
                    _changesByContent.Clear();
                _changesByContent[Tuple.Create(changeLogKey, contentId)] = changes;
            }
        }
    }
}
