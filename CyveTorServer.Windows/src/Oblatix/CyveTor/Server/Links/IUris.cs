using System;

namespace Oblatix.CyveTor.Server.Links
{
	/// <summary>
	/// The server's absolute addresses. Home ends with a slash.
	/// </summary>
	public interface IUris
	{
		Uri Home { get; }
	}
}
