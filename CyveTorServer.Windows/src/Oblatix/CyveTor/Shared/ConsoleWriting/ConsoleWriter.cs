namespace Oblatix.CyveTor.Shared.ConsoleWriting
{
	/// <summary>
	/// Every entry goes through Output, so replacing Output redirects all console writes.
	/// </summary>
	public static class ConsoleWriter
	{
		public static IConsoleWriterOutput Output { get; set; } = new ConsoleWriterOutput();

		public static void Info(string entry)
		{
			Output.Write(ConsoleWriterEntryType.Info, entry);
		}

		public static void Error(string entry)
		{
			Output.Write(ConsoleWriterEntryType.Error, entry);
		}
	}
}
