using System;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.ConsoleWriting
{
	/// <summary>Writes each console entry as one line of JSON: {"type":"info","message":"..."}.</summary>
	public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
	{
		private readonly object _syncRoot = new object();

		public void Write(ConsoleWriterEntryType entryType, string entry)
		{
			// JSON escapes line breaks in the message, so each entry stays on one line.
			// Serializing happens outside the lock.
			string line = JsonConvert.SerializeObject(new { type = entryType.ToString().ToLowerInvariant(), message = entry });
			lock (_syncRoot)
			{
				Console.WriteLine(line);
			}
		}
	}
}
