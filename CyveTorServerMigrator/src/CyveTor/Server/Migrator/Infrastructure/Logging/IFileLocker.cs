/*
 * Returns an IDisposable handle for a lock taken within a timeout.
 */
using System;

namespace CyveTor.Server.Migrator.Infrastructure.Logging
{
    public interface IFileLocker
    {
        IDisposable Lock(TimeSpan timeout);
    }
}
