using System;
using System.Globalization;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static class DateExtensions
    {
        // Reads "yyyy-MM-dd" (a longer ISO 8601 text keeps only its day).
        public static Date ToDate(this string text)
        {
            // The invariant culture makes parsing the same on every machine. Unreadable text
            // throws FormatException.
            var value = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return new Date(value.Year, value.Month, value.Day);
        }
    }
}
