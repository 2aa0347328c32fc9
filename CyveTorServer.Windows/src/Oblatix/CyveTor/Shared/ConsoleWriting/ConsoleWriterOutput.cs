using System;

namespace Oblatix.CyveTor.Shared.ConsoleWriting
{
	/// <summary>Writes console entries as plain lines; errors in red.</summary>
	public class ConsoleWriterOutput : IConsoleWriterOutput
	{
		private readonly object _syncRoot = new object();

		public void Write(ConsoleWriterEntryType entryType, string entry)
		{
			// The lock keeps the colour change and its line together when several threads write
			// through this instance.
			lock (_syncRoot)
			{
				if (entryType == ConsoleWriterEntryType.Error)
				{
					var color = Console.ForegroundColor;
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine(entry);
					// The colour that was set before is restored, not the default one.
					Console.ForegroundColor = color;
				}
				else
				{
					Console.WriteLine(entry);
				}
			}
		}
	}
}
