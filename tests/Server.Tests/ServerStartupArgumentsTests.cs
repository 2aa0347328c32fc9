using Server.Shell;
using Xunit;

namespace CyveTor.Server.Tests
{
	public class ServerStartupArgumentsTests
	{
		/// <summary>
		/// Flags are recognised with '-' or '/' in any case. Arguments rejoins the raw items with
		/// spaces, quoting an item that contains a space. Only -json changes the output format from
		/// text.
		/// </summary>
		[Theory]
		[InlineData(new string[0], "", "text", false, false, false, false, false, false)]
		[InlineData(new[] { "-console", "-json" }, "-console -json", "json", true, false, false, false, false, false)]
		[InlineData(new[] { "/INSTALL", "-Start", "-wait" }, "/INSTALL -Start -wait", "text", false, true, false, true, false, true)]
		[InlineData(new[] { "-uninstall", "-stop", "stop", "C:\\My Settings" }, "-uninstall -stop stop \"C:\\My Settings\"", "text", false, false, true, false, true, false)]
		public void ReadsTheFlagsInAnyCaseAndKeepsTheArguments(string[] args, string arguments, string consoleOutputFormat,
			bool consoleHost, bool install, bool uninstall, bool start, bool stop, bool wait)
		{
			var startupArguments = new ServerStartupArguments(args);

			Assert.Equal((arguments, consoleOutputFormat, consoleHost, install, uninstall, start, stop, wait),
				(startupArguments.Arguments, startupArguments.ConsoleOutputFormat, startupArguments.ConsoleHost, startupArguments.Install,
				startupArguments.Uninstall, startupArguments.Start, startupArguments.Stop, startupArguments.Wait));
		}
	}
}
