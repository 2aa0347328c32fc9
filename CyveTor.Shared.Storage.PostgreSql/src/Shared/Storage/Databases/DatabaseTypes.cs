namespace Shared.Storage.Databases
{
    /// <summary>
    /// Database type names passed to GetConnectionString.
    /// </summary>
    public static class DatabaseTypes
    {
        public const string Other = "Other";
    }
}
