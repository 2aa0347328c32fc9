using System;
using System.Diagnostics;

namespace Oblatix.CyveTor.Shared.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// Disposing the result writes the elapsed time to Trace under category "Profiler", e.g.
        /// "load: 12.3 ms".
        /// </summary>
        public static IDisposable Task(string name)
        {
            var stopwatch = Stopwatch.StartNew();
            return Disposable.Create(() => Trace.WriteLine($"{name}: {stopwatch.Elapsed.TotalMilliseconds:0.0} ms", "Profiler"));
        }
    }
}
