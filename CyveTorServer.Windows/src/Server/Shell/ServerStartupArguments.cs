using System;
using System.Linq;
using Oblatix.CyveTor.Shared.Helpers;

namespace Server.Shell
{
	public class ServerStartupArguments
	{
		private readonly string[] _args;

		public ServerStartupArguments(string[] args)
		{
			_args = args ?? Array.Empty<string>();
		}

		/// <summary>
		/// Arguments containing spaces are wrapped in quotes, e.g. a b and c give "a b" c.
		/// </summary>
		public string Arguments => string.Join(" ", _args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a));

		public bool ConsoleHost => HasFlag("console");

		public bool Install => HasFlag("install");

		public bool Uninstall => HasFlag("uninstall");

		public bool Start => HasFlag("start");

		public bool Stop => HasFlag("stop");

		public bool Wait => HasFlag("wait");

		public string ConsoleOutputFormat => HasFlag("json") ? "json" : "text";

		private bool HasFlag(string name)
		{
			// Both -name and /name are accepted, in any case and in any position, e.g. /Console or
			// -console.
			return _args.Any(a => (a.StartsWith("-") || a.StartsWith("/")) && a.Substring(1).EqualsIgnoringCase(name));
		}
	}
}
