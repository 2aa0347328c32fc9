namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// One TeamMember row; DeviceName is null when the column is not text.
    /// </summary>
    public class SourceTeamMemberDto
    {
        public int TeamId { get; set; }

        public int MemberId { get; set; }

        public string DeviceName { get; set; }
    }
}
