using System;
using System.Threading;

namespace Oblatix.CyveTor.Shared.Helpers
{
	public static class WaitHandleExtensions
	{
		/// <summary>Sets the event; does nothing when it was already disposed.</summary>
		public static void SafeSet(this EventWaitHandle waitHandle)
		{
			try
			{
				// Only ObjectDisposedException is swallowed; any other failure of Set still
				// throws.
				waitHandle.Set();
			}
			catch (ObjectDisposedException)
			{
			}
		}
	}
}
