using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Shared.Database
{
    /// <summary>
    /// Hands out at most maxConnections connections at once. Every connection from
    /// GetConnectionAsync must come back through ReleaseConnection, which returns its semaphore
    /// slot.
    /// </summary>
    public class DbConnectionPool : IDisposable
    {
        private readonly Func<DbConnection> _createConnection;
        private readonly int _minIdleConnections;
        private readonly TimeSpan _maxIdleTime;
        private readonly SemaphoreSlim _availableConnections;
        /// <summary>
        /// Idle connections with the most recently released on top. Locking this stack also guards
        /// _isClosed.
        /// </summary>
        private readonly Stack<IdleConnection> _idleConnections = new Stack<IdleConnection>();
        private bool _isClosed;

        public string Name { get; }

        public DbConnectionPool(Func<DbConnection> createConnection, int minIdleConnections, int maxConnections, TimeSpan maxIdleTime, string name)
        {
            _createConnection = createConnection;
            _minIdleConnections = minIdleConnections;
            _maxIdleTime = maxIdleTime;
            _availableConnections = new SemaphoreSlim(maxConnections, maxConnections);
            Name = name;
        }

        public async Task<DbConnection> GetConnectionAsync(CancellationToken cancellationToken)
        {
            // A slot is taken before anything is handed out, and every failure after this point
            // gives the slot back.
            await _availableConnections.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                lock (_idleConnections)
                {
                    if (_isClosed)
                        throw new ObjectDisposedException(Name);
                    // Popping from the top reuses the most recently released connection.
                    // Connections that are no longer open are disposed and skipped.
                    while (_idleConnections.Count > 0)
                    {
                        var idle = _idleConnections.Pop();
                        if (idle.Connection.State == ConnectionState.Open)
                            return idle.Connection;
                        idle.Connection.Dispose();
                    }
                }

                // Created and opened outside the lock so a slow open does not block other callers.
                // A failed open disposes the new connection before the slot is returned.
                var connection = _createConnection();
                try
                {
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }
                return connection;
            }
            catch
            {
                _availableConnections.Release();
                throw;
            }
        }

        public void ReleaseConnection(DbConnection connection)
        {
            var now = DateTime.UtcNow;
            var expired = new List<DbConnection>();
            lock (_idleConnections)
            {
                // A connection released after close, or no longer open, is disposed rather than
                // kept, but its slot is still released.
                if (_isClosed || connection.State != ConnectionState.Open)
                    expired.Add(connection);
                else
                    _idleConnections.Push(new IdleConnection(connection, now));

                // The stack's bottom holds the connections that have been idle the longest.
                if (_idleConnections.Count > _minIdleConnections)
                {
                    // A list made from a stack runs from top to bottom, so index 0 is the newest
                    // and the loop pushes from the oldest back, keeping the order. A connection
                    // expires only when it has been idle longer than _maxIdleTime and its index is
                    // at least _minIdleConnections. Example: min 2, max idle 5 min, four idle
                    // released 1, 3, 6 and 9 minutes ago: the 6 and 9 minute ones are disposed.
                    var kept = new List<IdleConnection>(_idleConnections);
                    _idleConnections.Clear();
                    for (int i = kept.Count - 1; i >= 0; i--)
                    {
                        if (now - kept[i].ReleasedUtcTime > _maxIdleTime && i >= _minIdleConnections)
                            expired.Add(kept[i].Connection);
                        else
                            _idleConnections.Push(kept[i]);
                    }
                }
            }

            // Disposed outside the lock; the slot is released only after disposal.
            foreach (var c in expired)
                c.Dispose();
            _availableConnections.Release();
        }

        public Task CloseAsync(CancellationToken cancellationToken)
        {
            Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// After this, GetConnectionAsync throws ObjectDisposedException and released connections
        /// are disposed. Connections in use now are disposed only when they are released.
        /// </summary>
        public void Dispose()
        {
            IdleConnection[] idleConnections;
            lock (_idleConnections)
            {
                _isClosed = true;
                idleConnections = _idleConnections.ToArray();
                _idleConnections.Clear();
            }

            foreach (var idle in idleConnections)
                idle.Connection.Dispose();
        }

        private class IdleConnection
        {
            public DbConnection Connection { get; }

            public DateTime ReleasedUtcTime { get; }

            public IdleConnection(DbConnection connection, DateTime releasedUtcTime)
            {
                Connection = connection;
                ReleasedUtcTime = releasedUtcTime;
            }
        }
    }
}
