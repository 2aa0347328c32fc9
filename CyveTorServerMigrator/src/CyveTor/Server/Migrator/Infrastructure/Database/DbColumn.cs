using System;

namespace CyveTor.Server.Migrator.Infrastructure.Database
{
    /// <summary>
    /// Describes a column by name and CLR type; Create&lt;T&gt; takes the type from T.
    /// </summary>
    public class DbColumn
    {
        private DbColumn(string name, Type type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public Type Type { get; }

        public static DbColumn Create<T>(string name)
        {
            return new DbColumn(name, typeof(T));
        }
    }
}
