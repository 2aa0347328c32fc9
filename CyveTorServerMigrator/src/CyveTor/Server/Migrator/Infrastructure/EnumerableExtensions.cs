using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyveTor.Server.Migrator.Infrastructure
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Yields full arrays of the given size, then one shorter remainder, e.g. 1200 items by 500
        /// give 500, 500, 200; an empty source yields nothing. Each array is a copy, so clearing
        /// the list leaves yielded batches intact.
        /// </summary>
        public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> source, int size)
        {
            var batch = new List<T>(size);
            foreach (var item in source)
            {
                batch.Add(item);
                if (batch.Count == size)
                {
                    yield return batch.ToArray();
                    batch.Clear();
                }
            }

            if (batch.Count > 0)
            {
                yield return batch.ToArray();
            }
        }

        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<TSource, TKey, TValue>(this IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector, Func<TSource, TValue> valueSelector)
        {
            // Duplicate keys throw ArgumentException from ToDictionary.
            return new ReadOnlyDictionary<TKey, TValue>(source.ToDictionary(keySelector, valueSelector));
        }
    }
}
