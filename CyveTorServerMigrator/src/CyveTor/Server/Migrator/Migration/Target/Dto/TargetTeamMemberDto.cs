namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    public class TargetTeamMemberDto
    {
        public int MemberId { get; set; }

        /// <summary>
        /// null when the source device name is empty.
        /// </summary>
        public string DeviceName { get; set; }
    }
}
