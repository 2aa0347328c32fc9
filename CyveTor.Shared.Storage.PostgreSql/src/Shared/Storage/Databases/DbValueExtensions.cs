using System;
using System.Globalization;

namespace Shared.Storage.Databases
{
    public static class DbValueExtensions
    {
        public static int AsInt32(this object value)
        {
            return value.AsNullableInt32() ?? throw new InvalidOperationException("Value is null.");
        }

        public static int? AsNullableInt32(this object value)
        {
            if (value == null || value == DBNull.Value)
                return null;
            // Takes long, decimal, string and other convertible values. A value outside the int
            // range throws OverflowException.
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
    }
}
