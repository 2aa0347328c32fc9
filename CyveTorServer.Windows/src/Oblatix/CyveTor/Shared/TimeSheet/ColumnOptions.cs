namespace Oblatix.CyveTor.Shared.TimeSheet
{
    /// <summary>
    /// A new type needs a case in TimeSheetTreeBuilder.GetValue, which throws for unknown types.
    /// </summary>
    public enum ColumnType
    {
        Tags
    }

    public class ColumnOption
    {
        public ColumnType ColumnType { get; }

        public ColumnOption(ColumnType columnType)
        {
            ColumnType = columnType;
        }
    }

    // The columns that a time sheet can group its activities by.
    public static class ColumnOptions
    {
        public static readonly ColumnOption[] Columns = { new ColumnOption(ColumnType.Tags) };
    }
}
