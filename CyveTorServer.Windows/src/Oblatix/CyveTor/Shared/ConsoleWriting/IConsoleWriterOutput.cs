namespace Oblatix.CyveTor.Shared.ConsoleWriting
{
	/// <summary>
	/// This is where ConsoleWriter sends entries. Set it through ConsoleWriter.Output.
	/// </summary>
	public interface IConsoleWriterOutput
	{
		void Write(ConsoleWriterEntryType entryType, string entry);
	}
}
