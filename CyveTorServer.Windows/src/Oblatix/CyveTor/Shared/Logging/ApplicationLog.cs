using System;
using System.IO;

namespace Oblatix.CyveTor.Shared.Logging
{
	/// <summary>The server's log file; entries are dropped until <see cref="Initialize"/> names the file.</summary>
	public static class ApplicationLog
	{
		private static readonly object _syncRoot = new object();
		private static string _filePath;

		public static void Initialize(string filePath)
		{
			// The folder is created first so that appends do not fail because it is missing.
			Directory.CreateDirectory(Path.GetDirectoryName(filePath));
			_filePath = filePath;
		}

		public static void WriteInfo(string format, params object[] args)
		{
			// Literal braces in format must be doubled, or string.Format throws FormatException.
			Write("Info", string.Format(format, args));
		}

		public static void WriteError(Exception exception)
		{
			Write("Error", exception.ToString());
		}

		private static void Write(string entryType, string message)
		{
			if (_filePath == null)
			{
				return;
			}

			lock (_syncRoot)
			{
				// Each entry starts with the UTC time in round-trip form. A message with line
				// breaks spans several lines.
				File.AppendAllText(_filePath, $"{DateTime.UtcNow:o} {entryType} {message}{Environment.NewLine}");
			}
		}
	}
}
