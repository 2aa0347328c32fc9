using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.TimeSheet;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Users;

namespace Oblatix.CyveTor.Server.Handlers.WebSite.Analytics.TimeSheet
{
    // Reads the activities of a timeline from its public change log.
    public class TimeSheetActivityReader
    {
        private readonly ITimelineDatabase _timelineDatabase;

        public TimeSheetActivityReader(ITimelineDatabase timelineDatabase)
        {
            _timelineDatabase = timelineDatabase;
        }

        // Calls onActivity for each activity of the timeline within the days from 'from' to 'to' (their day start moved by
        // shiftDayStart hours), cut to that range, in start order; only billable ones when onlyBillable.
        public async Task EnumerateActivitiesAsync(User user, Timeline timeline, TimelineEnvironment timelineEnvironment, DateTime from, DateTime to,
            bool onlyBillable, int shiftDayStart, Action<TimeSheetActivity> onActivity, CancellationToken cancellationToken)
        {
            // Reads from position 0 because replaying the whole log is the only way this method
            // rebuilds current entity state.
            var changes = await _timelineDatabase.GetChangesAsync(timeline.PublicChangeLog.ChangeLogKey, 0, cancellationToken).ConfigureAwait(false);
            var entities = ApplyChanges(changes);

            // The range moves forward by shiftDayStart hours. With from at 00:00 and a shift of 4,
            // the range starts at 04:00.
            var rangeStart = from.AddHours(shiftDayStart);
            var rangeEnd = to.AddHours(shiftDayStart);
            var activities = new List<TimeSheetActivity>();
            foreach (var values in GetEntities(entities, "activity").Values)
            {
                // Each activity is cut to the range. Activities outside it, or of zero length, end
                // up with end <= start and are skipped.
                var start = Max(ReadTime(values["startTime"]), rangeStart);
                var end = Min(ReadTime(values["endTime"]), rangeEnd);
                // An activity without "billable" counts as non-billable.
                var isBillable = values.Value<bool?>("billable") ?? false;
                if (end <= start || (onlyBillable && !isBillable))
                {
                    continue;
                }

                activities.Add(new TimeSheetActivity
                {
                    Tags = GetTags(entities, values),
                    Notes = values.Value<string>("notes"),
                    IsBillable = isBillable,
                    StartTime = start,
                    EndTime = end,
                    TimeSheetStartTime = start.AddHours(-shiftDayStart),
                    TimeSheetEndTime = end.AddHours(-shiftDayStart)
                });
            }

            // Entities come out in dictionary order, not time order, so they are sorted only after
            // filtering.
            foreach (var activity in activities.OrderBy(a => a.StartTime))
            {
                onActivity(activity);
            }
        }

        // The current values of each entity (by entity type, then entity id) after the changes.
        private static Dictionary<string, Dictionary<int, JObject>> ApplyChanges(IEnumerable<TimelineChange> changes)
        {
            var entities = new Dictionary<string, Dictionary<int, JObject>>();
            foreach (var change in changes)
            {
                // Fetching the type also creates an empty dictionary for it, even on a delete.
                var ofType = GetEntities(entities, change.EntityType);
                switch (change.ChangeType)
                {
                    case TimelineChangeType.Create:
                        // Cloned so that later updates never change the change's own values.
                        ofType[change.EntityId] = (JObject)change.Values.DeepClone();
                        break;
                    case TimelineChangeType.Update:
                        // An update to an entity that was never created, or already deleted, is
                        // ignored. Properties the update does not name keep their values.
                        if (ofType.TryGetValue(change.EntityId, out var values))
                        {
                            foreach (var property in change.Values.Properties())
                            {
                                values[property.Name] = property.Value.DeepClone();
                            }
                        }
                        break;
                    case TimelineChangeType.Delete:
                        // Deleting an unknown id does nothing.
                        ofType.Remove(change.EntityId);
                        break;
                }
            }

            return entities;
        }

        /// <summary>
        /// Returns the dictionary for the type, adding an empty one when missing. Callers therefore
        /// never get null.
        /// </summary>
        private static Dictionary<int, JObject> GetEntities(Dictionary<string, Dictionary<int, JObject>> entities, string entityType)
        {
            if (!entities.TryGetValue(entityType, out var ofType))
            {
                ofType = new Dictionary<int, JObject>();
                entities.Add(entityType, ofType);
            }

            return ofType;
        }

        // The keys of the groups of the activity's group list (tags timelines) or of its group (group timelines).
        private static string[] GetTags(Dictionary<string, Dictionary<int, JObject>> entities, JObject activity)
        {
            var groups = GetEntities(entities, "group");
            var groupListId = activity.Value<int?>("groupListId");
            var groupId = activity.Value<int?>("groupId");
            IEnumerable<int> groupIds = new int[0];
            // A group list that is found wins over groupId. A list id that isn't found falls back
            // to groupId, and a list without "groupIds" gives no tags.
            if (groupListId != null && GetEntities(entities, "groupList").TryGetValue(groupListId.Value, out var groupList))
            {
                groupIds = groupList["groupIds"]?.Values<int>() ?? groupIds;
            }
            else if (groupId != null)
            {
                groupIds = new[] { groupId.Value };
            }

            // Ids of groups that are deleted or unknown are dropped.
            return groupIds
                .Where(groups.ContainsKey)
                .Select(id => groups[id].Value<string>("key"))
                .ToArray();
        }

        /// <summary>
        /// Local date tokens become UTC, while UTC and unspecified ones stay as they are. Strings
        /// without an offset are read as UTC.
        /// </summary>
        private static DateTime ReadTime(JToken token)
        {
            if (token.Type == JTokenType.Date)
            {
                var time = token.Value<DateTime>();
                return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
            }

            return DateTime.Parse(token.Value<string>(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        private static DateTime Max(DateTime a, DateTime b)
        {
            return a > b ? a : b;
        }

        private static DateTime Min(DateTime a, DateTime b)
        {
            return a < b ? a : b;
        }
    }
}
