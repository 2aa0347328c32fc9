using System.Collections;
using System.Collections.Generic;

namespace CyveTor.Server.Migrator.Infrastructure.Database
{
    /// <summary>
    /// A row's values by position; Create keeps the passed array itself, so later changes to that
    /// array show through.
    /// </summary>
    public class DbRow : IEnumerable<object>
    {
        private readonly object[] _values;

        private DbRow(object[] values)
        {
            _values = values;
        }

        public object this[int index] => _values[index];

        public int Count => _values.Length;

        public static DbRow Create(params object[] values)
        {
            return new DbRow(values);
        }

        public IEnumerator<object> GetEnumerator()
        {
            return ((IEnumerable<object>)_values).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
