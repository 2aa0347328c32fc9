using System;
using System.IO;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.Logging.LogEntries;

namespace CyveTor.Server.Migrator.Infrastructure.Logging
{
    public static class ApplicationLog
    {
        /// <summary>
        /// Null until Initialize is called; until then every write is skipped by the
        /// null-conditional calls.
        /// </summary>
        private static IApplicationLog _log;

        public static void Initialize(string logFilePath, LogEntryType level)
        {
            // The lock file sits beside the log, e.g. app.log.lock for app.log, so processes
            // sharing the log append one line at a time.
            _log = new FileApplicationLog(logFilePath, level, new FileLocker(logFilePath + ".lock"));
        }

        public static void WriteStartupInfo()
        {
            // Startup and shutdown entries need SystemInfo.Current and are skipped without it.
            if (SystemInfo.Current != null)
            {
                _log?.WriteFormattedInfo(FormatEntry(new StartLogEntry(SystemInfo.Current)));
            }
        }

        public static void WriteShutdownInfo()
        {
            if (SystemInfo.Current != null)
            {
                _log?.WriteFormattedInfo(FormatEntry(new StopLogEntry(SystemInfo.Current.ApplicationName, SystemInfo.Current.ApplicationVersion?.ToString())));
            }
        }

        public static void WriteError(Exception ex)
        {
            _log?.WriteError(ex);
        }

        internal static string FormatEntry(object entry)
        {
            // One entry reads as the type name followed by its JSON, e.g. TextLogEntry {...}.
            return $"{entry.GetType().Name} {JsonConvert.SerializeObject(entry)}";
        }

        private class FileApplicationLog : IApplicationLog
        {
            private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);

            private readonly string _logFilePath;
            private readonly LogEntryType _level;
            private readonly IFileLocker _fileLocker;

            public FileApplicationLog(string logFilePath, LogEntryType level, IFileLocker fileLocker)
            {
                _logFilePath = logFilePath;
                _level = level;
                _fileLocker = fileLocker;
            }

            public void WriteDebug(string format, params object[] args)
            {
                // format follows string.Format rules; a bad format throws here, before Write's
                // guard.
                Write(LogEntryType.Debug, FormatEntry(new TextLogEntry(string.Format(format, args))));
            }

            public void WriteInfo(string format, params object[] args)
            {
                Write(LogEntryType.Info, FormatEntry(new TextLogEntry(string.Format(format, args))));
            }

            /// <summary>
            /// The text is written as given, not passed through string.Format, so braces stay
            /// literal.
            /// </summary>
            public void WriteFormattedInfo(string format)
            {
                Write(LogEntryType.Info, format);
            }

            public void WriteError(string format, params object[] args)
            {
                Write(LogEntryType.Error, FormatEntry(new TextLogEntry(string.Format(format, args))));
            }

            public void WriteError(Exception ex)
            {
                Write(LogEntryType.Error, FormatEntry(ExceptionLogEntry.Create(ex)));
            }

            private void Write(LogEntryType entryType, string text)
            {
                // Only entry types whose value is at or below the configured level are written.
                if (entryType > _level)
                {
                    return;
                }

                // A log that cannot be written must not stop the program.
                try
                {
                    // The log directory is created again on every write, so a removed directory
                    // doesn't stop logging.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_logFilePath)));
                    // Waits up to LockTimeout; on timeout the IOException is swallowed below and
                    // the line is lost.
                    using (_fileLocker.Lock(LockTimeout))
                    {
                        // Line layout: UTC round-trip timestamp, entry type, process id, text.
                        File.AppendAllText(_logFilePath, $"{DateTime.UtcNow:o} {entryType} {Environment.ProcessId} {text}{Environment.NewLine}");
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
