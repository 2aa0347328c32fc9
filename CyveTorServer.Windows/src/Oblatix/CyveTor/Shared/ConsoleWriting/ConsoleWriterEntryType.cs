namespace Oblatix.CyveTor.Shared.ConsoleWriting
{
	/// <summary>
	/// The JSON output writes the member name in lower case, so renaming a member changes that
	/// output.
	/// </summary>
	public enum ConsoleWriterEntryType
	{
		Info = 0,
		Error = 1
	}
}
