using System;

namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    /// <summary>
    /// The content of the single WorkFreeDates document, whose id is "0".
    /// </summary>
    public class WorkFreeDatesDto
    {
        public DateTime[] WorkFreeDates { get; set; }
    }
}
