using System;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// Marks a class as the service provider of one database, by type and name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DatabaseServiceProviderAttribute : Attribute
    {
        public string DatabaseType { get; }

        public string DatabaseName { get; }

        public DatabaseServiceProviderAttribute(string databaseType, string databaseName)
        {
            DatabaseType = databaseType;
            DatabaseName = databaseName;
        }
    }
}
