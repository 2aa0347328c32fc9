using System;

namespace Oblatix.CyveTor.Shared.Helpers
{
	public static class ServerStringExtensions
	{
		/// <summary>
		/// Either side may be null, and two nulls are equal.
		/// </summary>
		public static bool EqualsIgnoringCase(this string value, string other)
		{
			return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
		}
	}
}
