namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// One User row, read in UserId order.
    /// </summary>
    public class SourceUserDto
    {
        public int UserId { get; set; }

        public string UserKey { get; set; }

        public string Username { get; set; }

        public string Name { get; set; }
    }
}
