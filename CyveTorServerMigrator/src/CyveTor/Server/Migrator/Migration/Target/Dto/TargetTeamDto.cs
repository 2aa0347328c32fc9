namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    /// <summary>
    /// The content of a Team document. Members keep their source order.
    /// </summary>
    public class TargetTeamDto
    {
        public string Name { get; set; }

        public TargetTeamMemberDto[] Members { get; set; }
    }
}
