namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// When built by SourceDatabase, Timesheets is never null; a null column gives an empty array.
    /// </summary>
    public class SourceUserSettingsDto
    {
        public int UserId { get; set; }

        public SourceTimesheetDto[] Timesheets { get; set; }
    }
}
