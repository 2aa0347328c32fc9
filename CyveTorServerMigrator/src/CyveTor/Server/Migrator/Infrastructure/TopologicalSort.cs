using System;
using System.Collections.Generic;

namespace CyveTor.Server.Migrator.Infrastructure
{
    public static class TopologicalSort
    {
        // Returns the items ordered so that each item comes after the items it depends on.
        public static T[] Sort<T>(IEnumerable<T> items, Func<T, IEnumerable<T>> getDependencies)
        {
            var result = new List<T>();
            // visited holds finished items and visiting holds the current depth-first path, so
            // meeting a path item again means a cycle. Both sets use T's default equality.
            var visited = new HashSet<T>();
            var visiting = new HashSet<T>();

            foreach (var item in items)
            {
                Visit(item, getDependencies, visited, visiting, result);
            }

            return result.ToArray();
        }

        private static void Visit<T>(T item, Func<T, IEnumerable<T>> getDependencies, HashSet<T> visited, HashSet<T> visiting, List<T> result)
        {
            // Finished items are skipped, so a shared dependency appears only once.
            if (visited.Contains(item))
            {
                return;
            }

            if (!visiting.Add(item))
            {
                throw new InvalidOperationException($"Cyclic dependency found at '{item}'.");
            }

            // Dependencies need not be in items; they still enter the result. Recursion depth
            // grows with the longest dependency chain.
            foreach (var dependency in getDependencies(item))
            {
                Visit(dependency, getDependencies, visited, visiting, result);
            }

            visiting.Remove(item);
            visited.Add(item);
            result.Add(item);
        }
    }
}
