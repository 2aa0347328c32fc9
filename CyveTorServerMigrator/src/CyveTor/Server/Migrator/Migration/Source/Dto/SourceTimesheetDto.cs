namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// One entry of the Timesheets JSON array stored in UserSettings.
    /// </summary>
    public class SourceTimesheetDto
    {
        public string Name { get; set; }

        public string[] Tags { get; set; }
    }
}
