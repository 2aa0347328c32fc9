namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// One row of the Change table. CreateChange fills only the state property matching EntityType,
    /// so the others stay null, and all of them stay null for an unknown type.
    /// </summary>
    public class SourceChangeDto
    {
        public long ChangeId { get; set; }

        public int ChangeType { get; set; }

        public int EntityType { get; set; }

        public int EntityId { get; set; }

        public string EntitySourceId { get; set; }

        public SourceTimelineStateDto TimelineState { get; set; }

        public SourceFolderStateDto FolderState { get; set; }

        public SourceGroupStateDto GroupState { get; set; }

        public SourceGroupListStateDto GroupListState { get; set; }

        public SourceActivityStateDto ActivityState { get; set; }
    }
}
