namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    public class TargetChangeDto
    {
        public string ChangeId { get; set; }

        public int Sequence { get; set; }

        public ChangeType ChangeType { get; set; }

        public string EntityType { get; set; }

        public int EntityId { get; set; }

        public EntityValues Values { get; set; }

        /// <summary>
        /// Sequence is copied out of ChangeId so it can be read without parsing the formatted id.
        /// Values are only the written fields, not CurrentValues.
        /// </summary>
        public static TargetChangeDto CreateFrom(Change change)
        {
            return new TargetChangeDto
            {
                ChangeId = change.ChangeId.Format(),
                Sequence = change.ChangeId.Sequence,
                ChangeType = change.ChangeType,
                EntityType = change.EntityType,
                EntityId = change.EntityId,
                Values = change.Values
            };
        }
    }
}
