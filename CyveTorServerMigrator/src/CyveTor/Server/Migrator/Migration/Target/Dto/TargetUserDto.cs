namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    /// <summary>
    /// The content of a User document. The user key goes into the row's Key.
    /// </summary>
    public class TargetUserDto
    {
        public string Username { get; set; }

        public string Name { get; set; }
    }
}
