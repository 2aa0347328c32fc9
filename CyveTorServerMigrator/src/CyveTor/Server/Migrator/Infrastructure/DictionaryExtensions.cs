using System.Collections.Generic;

namespace CyveTor.Server.Migrator.Infrastructure
{
    public static class DictionaryExtensions
    {
        // The Dictionary overload keeps calls on Dictionary receivers unambiguous with the framework's
        // IReadOnlyDictionary extension; the IDictionary overload serves ExpandoObject.
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        /// <summary>
        /// A missing key gives default(TValue), null or 0, so a stored default can't be told from
        /// absence.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }
    }
}
