using System.Collections;
using System.Collections.Generic;

namespace Shared.Storage.Databases
{
    /// <summary>The values of one row, in the order of its table's columns (null for a database null).</summary>
    public class DbRow : IReadOnlyList<object>
    {
        private readonly object[] _values;

        /// <summary>
        /// Keeps the given array itself, so later changes to that array show in the row.
        /// </summary>
        public DbRow(params object[] values)
        {
            _values = values;
        }

        public int Count => _values.Length;

        public object this[int index] => _values[index];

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
