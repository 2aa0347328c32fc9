using System;

namespace Oblatix.CyveTor.Shared
{
    // A calendar day.
    public struct Date
    {
        private readonly DateTime _day;

        /// <summary>
        /// An impossible day, such as month 2 day 30, throws ArgumentOutOfRangeException.
        /// </summary>
        public Date(int year, int month, int day)
        {
            _day = new DateTime(year, month, day);
        }

        // The first moment of the day.
        public DateTime StartDateTime()
        {
            return _day;
        }

        // The first moment of the next day (the end of this day, exclusive).
        public DateTime EndDateTime()
        {
            return _day.AddDays(1);
        }
    }
}
