using System;
using CyveTor.Server.Migrator.Migration.Source.Dto;

namespace CyveTor.Server.Migrator.Migration.Target
{
    // The entity values (fields of ChangeLogSchemas) of a legacy entity state; null without state.
    public static class LegacyEntityValueFactory
    {
        public static EntityValues CreateFolder(SourceFolderStateDto state)
        {
            if (state == null)
            {
                return null;
            }

            return new EntityValues { { "key", state.Key } };
        }

        public static EntityValues CreateGroup(SourceGroupStateDto state)
        {
            if (state == null)
            {
                return null;
            }

            var values = new EntityValues { { "key", state.Key } };
            AddIfSet(values, "folderId", state.FolderId);
            return values;
        }

        public static EntityValues CreateGroupList(SourceGroupListStateDto state)
        {
            if (state == null)
            {
                return null;
            }

            // A missing list becomes an empty array, so groupIds is always present.
            return new EntityValues { { "groupIds", state.GroupIds ?? new int[0] } };
        }

        public static EntityValues CreateActivity(SourceActivityStateDto state)
        {
            if (state == null)
            {
                return null;
            }

            var values = new EntityValues
            {
                { "startTime", ToUtc(state.StartTime) },
                { "endTime", ToUtc(state.EndTime) }
            };
            AddIfSet(values, "groupListId", state.GroupListId);
            AddIfSet(values, "groupId", state.GroupId);
            AddIfSet(values, "notes", state.Notes);
            AddIfSet(values, "billable", state.Billable);
            return values;
        }

        /// <summary>
        /// Local times are converted. Unspecified times are taken as already UTC and only
        /// relabelled, e.g. 10:00 Unspecified stays 10:00 UTC.
        /// </summary>
        private static DateTime ToUtc(DateTime time)
        {
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }

        /// <summary>
        /// Null fields are left out. GetChangedValues reads a missing key as null, so a field that
        /// becomes null still shows as changed.
        /// </summary>
        private static void AddIfSet(EntityValues values, string name, object value)
        {
            if (value != null)
            {
                values.Add(name, value);
            }
        }
    }
}
