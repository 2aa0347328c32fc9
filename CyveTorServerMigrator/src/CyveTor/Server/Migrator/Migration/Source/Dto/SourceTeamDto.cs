namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// One row of the Team table, read in TeamId order.
    /// </summary>
    public class SourceTeamDto
    {
        public int TeamId { get; set; }

        public string Name { get; set; }
    }
}
