using System;
using System.Threading;

namespace Oblatix.CyveTor.Shared
{
    public sealed class Disposable : IDisposable
    {
        public static readonly IDisposable Empty = new Disposable(null);

        private Action _dispose;

        private Disposable(Action dispose)
        {
            _dispose = dispose;
        }

        public static IDisposable Create(Action dispose)
        {
            return new Disposable(dispose);
        }

        public void Dispose()
        {
            // The exchange makes the action run at most once, even when Dispose is called
            // repeatedly or from several threads. Empty has no action, so disposing it does
            // nothing.
            Interlocked.Exchange(ref _dispose, null)?.Invoke();
        }
    }
}
