using System;

namespace CyveTor.Server.Migrator.Migration.Source.Dto
{
    /// <summary>
    /// Parsed from the JSON State column of an activity change; nullable fields may be absent.
    /// </summary>
    public class SourceActivityStateDto
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public int? GroupListId { get; set; }

        public int? GroupId { get; set; }

        public string Notes { get; set; }

        public bool? Billable { get; set; }
    }
}
