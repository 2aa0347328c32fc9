using System;

namespace Oblatix.CyveTor.Shared.TimeSheet
{
    public enum RoundingOption
    {
        None,
        Up,
        Down,
        Nearest
    }

    public class TimeSheetRounding
    {
        public bool IsEnabled { get; }

        public int Minutes { get; }

        public RoundingOption Option { get; }

        // True: a totals node shows the sum of its rounded parts; false: its own total, rounded.
        public bool SumRoundedValues { get; }

        public TimeSheetRounding(bool isEnabled, int minutes, RoundingOption option, bool sumRoundedValues)
        {
            IsEnabled = isEnabled;
            Minutes = minutes;
            Option = option;
            SumRoundedValues = sumRoundedValues;
        }

        public double Round(double seconds)
        {
            // When rounding is disabled, Minutes is zero or negative, or the option is None, the
            // seconds are returned unchanged.
            if (!IsEnabled || Minutes <= 0 || Option == RoundingOption.None)
            {
                return seconds;
            }

            // With 15 minutes, 1000 s is 1.11 units: Up gives 1800, Down gives 900, Nearest gives
            // 900.
            double unit = Minutes * 60;
            double units = seconds / unit;
            switch (Option)
            {
                case RoundingOption.Up:
                    return Math.Ceiling(units) * unit;
                case RoundingOption.Down:
                    return Math.Floor(units) * unit;
                default:
                    // Nearest, and any other option, rounds a half unit away from zero, e.g. 1350
                    // s becomes 1800 with 15 minutes.
                    return Math.Round(units, MidpointRounding.AwayFromZero) * unit;
            }
        }
    }
}
