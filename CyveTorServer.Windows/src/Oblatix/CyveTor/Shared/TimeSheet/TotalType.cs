namespace Oblatix.CyveTor.Shared.TimeSheet
{
    /// <summary>
    /// Total gives one column for the whole range; the other values give one column per period.
    /// </summary>
    public enum TotalType
    {
        Total,
        Day,
        Week,
        Month,
        Year
    }
}
