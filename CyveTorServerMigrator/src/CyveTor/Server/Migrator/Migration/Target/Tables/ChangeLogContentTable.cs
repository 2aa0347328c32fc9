/*
 * Defines a table shape of a ContentId plus binary Content, and turns source change records into
 * Change objects. The public CreateChange picks the entity kind and builds its new values through
 * LegacyEntityValueFactory. The private overload then decides between a new, updated or deleted
 * Change, using the caller's map of each entity's last Change. A null result means the record
 * yields no change, and any failure is rethrown with the record's full source state attached.
 */
using System.Collections.Generic;
using CyveTor.Server.Migrator.Infrastructure;
using CyveTor.Server.Migrator.Infrastructure.Database;
using CyveTor.Server.Migrator.Migration.Source.Dto;

namespace CyveTor.Server.Migrator.Migration.Target.Tables
{
    public static class ChangeLogContentTable
    {
        private static readonly DbColumn[] ContentTableColumns =
        {
            DbColumn.Create<int>("ContentId"),
            DbColumn.Create<byte[]>("Content")
        };

        public static DbTable Table(string tableName)
        {
            return DbTable.Create(tableName,
                ContentTableColumns);
        }

        /// <summary>
        /// lastChangeByEntityId is only read here and is keyed by source entity id, while changeId
        /// becomes the id of the Change built. Unknown entity types throw.
        /// </summary>
        public static Change CreateChange(this SourceChangeDto sourceChange, Dictionary<int, Change> lastChangeByEntityId, RandomSequence changeId)
        {
            switch (sourceChange.EntityType)
            {
                // Timeline records never produce a change here.
                case SourceEntityTypes.Timeline:
                    return null;
                case SourceEntityTypes.Folder:
                    return CreateChange(sourceChange, lastChangeByEntityId, "folder", LegacyEntityValueFactory.CreateFolder(sourceChange.FolderState), changeId);
                case SourceEntityTypes.Group:
                    return CreateChange(sourceChange, lastChangeByEntityId, "group", LegacyEntityValueFactory.CreateGroup(sourceChange.GroupState), changeId);
                case SourceEntityTypes.GroupList:
                    return CreateChange(sourceChange, lastChangeByEntityId, "groupList", LegacyEntityValueFactory.CreateGroupList(sourceChange.GroupListState), changeId);
                case SourceEntityTypes.Activity:
                    return CreateChange(sourceChange, lastChangeByEntityId, "activity", LegacyEntityValueFactory.CreateActivity(sourceChange.ActivityState), changeId);
                default:
                    throw new System.InvalidOperationException($"Invalid entity type: {sourceChange.EntityType}");
            }
        }

        private static Change CreateChange(this SourceChangeDto sourceChange, Dictionary<int, Change> lastChangeByEntityId,
            string entityType, EntityValues newValues, RandomSequence changeId)
        {
            // Null values from the factory mean there is nothing to record, so null is returned
            // before the change type is even checked.
            if (newValues == null)
                return null;

            try
            {
                switch (sourceChange.ChangeType)
                {
                    case (int)ChangeType.Create:
                        return Change.CreateNew(changeId, entityType, sourceChange.EntityId, newValues);
                    case (int)ChangeType.Update:
                        // An update for an entity with no earlier change in the map is written as
                        // a creation instead of failing.
                        return lastChangeByEntityId.TryGetValue(sourceChange.EntityId, out var lastChange) ?
                            lastChange.CreateUpdate(changeId, newValues) :
                            Change.CreateNew(changeId, entityType, sourceChange.EntityId, newValues);
                    case (int)ChangeType.Delete:
                        // A delete with no earlier change returns null, so deletes of entities
                        // never seen are dropped.
                        return lastChangeByEntityId.TryGetValue(sourceChange.EntityId, out var lastChangeForDelete) ?
                            lastChangeForDelete.CreateDelete(changeId) :
                            null;
                    default:
                        throw new System.InvalidOperationException($"Invalid change type: {sourceChange.ChangeType}");
                }
            }
            catch (System.Exception err)
            {
                // Wraps every failure, including the unknown change type thrown above, with the
                // record's id, types and each state as JSON; a null state prints as empty.
                throw new System.InvalidOperationException(
                    $"Error creating change from change.\r\n" +
                    $"ChangeId: {sourceChange.ChangeId}\r\n" +
                    $"ChangeType: {sourceChange.ChangeType}\r\n" +
                    $"EntityType: {sourceChange.EntityType}\r\n" +
                    $"Timeline: {sourceChange.TimelineState?.ToJson()}\r\n" +
                    $"Folder: {sourceChange.FolderState?.ToJson()}\r\n" +
                    $"Group: {sourceChange.GroupState?.ToJson()}\r\n" +
                    $"GroupList: {sourceChange.GroupListState?.ToJson()}\r\n" +
                    $"Activity: {sourceChange.ActivityState?.ToJson()}",
                    err);
            }
        }
    }
}
