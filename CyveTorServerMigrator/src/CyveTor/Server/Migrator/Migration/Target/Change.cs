namespace CyveTor.Server.Migrator.Migration.Target
{
    /// <summary>
    /// A change-log change to one entity. Every change carries the entity's full state after it in
    /// CurrentValues, so the next update can be diffed against it.
    /// </summary>
    public class Change
    {
        public RandomSequence ChangeId { get; private set; }

        public ChangeType ChangeType { get; private set; }

        public string EntityType { get; private set; }

        public int EntityId { get; private set; }

        // What the change writes: all values (create), the changed values (update), none (delete).
        public EntityValues Values { get; private set; }

        // The entity's values after the change.
        public EntityValues CurrentValues { get; private set; }

        public static Change CreateNew(RandomSequence changeId, string entityType, int entityId, EntityValues values)
        {
            return new Change
            {
                ChangeId = changeId,
                ChangeType = ChangeType.Create,
                EntityType = entityType,
                EntityId = entityId,
                Values = values,
                CurrentValues = values
            };
        }

        // null when nothing changed.
        public Change CreateUpdate(RandomSequence changeId, EntityValues newValues)
        {
            // Compares against the state after the previous change, not against the source row, so
            // only fields that differ from that state are written.
            var changedValues = newValues.GetChangedValues(CurrentValues);
            if (changedValues.IsEmpty)
            {
                return null;
            }

            return new Change
            {
                ChangeId = changeId,
                ChangeType = ChangeType.Update,
                EntityType = EntityType,
                EntityId = EntityId,
                Values = changedValues,
                CurrentValues = newValues
            };
        }

        /// <summary>
        /// Values and CurrentValues stay null here. An update built from a delete diffs against
        /// null and writes every non-null field.
        /// </summary>
        public Change CreateDelete(RandomSequence changeId)
        {
            return new Change
            {
                ChangeId = changeId,
                ChangeType = ChangeType.Delete,
                EntityType = EntityType,
                EntityId = EntityId
            };
        }
    }
}
