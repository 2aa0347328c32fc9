namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// One ServerRoleMember row; the query has no ordering, so order is unspecified.
    /// </summary>
    public class SourceServerRoleMemberDto
    {
        public int ServerRoleId { get; set; }

        public int ResourceType { get; set; }

        public int ResourceId { get; set; }

        public int MemberId { get; set; }
    }
}
