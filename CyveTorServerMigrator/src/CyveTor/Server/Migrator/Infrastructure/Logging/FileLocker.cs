using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CyveTor.Server.Migrator.Infrastructure.Logging
{
    // Serializes writers of a file across processes by holding a lock file open exclusively.
    public class FileLocker : IFileLocker
    {
        private readonly string _lockFilePath;

        public FileLocker(string lockFilePath)
        {
            _lockFilePath = lockFilePath;
        }

        /// <summary>
        /// The open stream is the lock, and disposing it releases the lock. Retries every 10 ms;
        /// past the timeout the IOException propagates. The lock file stays on disk.
        /// </summary>
        public IDisposable Lock(TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    return new FileStream(_lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (stopwatch.Elapsed < timeout)
                {
                    Thread.Sleep(10);
                }
            }
        }
    }
}
