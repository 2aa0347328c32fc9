using System;

namespace Oblatix.CyveTor.Shared.TimeSheet
{
    public class TimeSheetActivity
    {
        public string[] Tags { get; set; }

        public string Notes { get; set; }

        public bool IsBillable { get; set; }

        // The activity's times (UTC).
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        // The activity's times in the time sheet's days (a day starts at midnight + the shift of the day start).
        public DateTime TimeSheetStartTime { get; set; }

        public DateTime TimeSheetEndTime { get; set; }

        /// <summary>
        /// Tags must not be null. ["dev","ops"] gives "dev, ops", the text that tag queries and tag
        /// reports match against.
        /// </summary>
        public string TagCombination => string.Join(", ", Tags);
    }
}
