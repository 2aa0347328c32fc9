namespace Shared.Storage.Reporting
{
    /// <summary>
    /// Users is the only grouping.
    /// </summary>
    public enum ReportGroupType
    {
        Users
    }
}
