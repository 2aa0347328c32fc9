using System.ServiceProcess;
using System.Threading;

namespace Oblatix.CyveTor.Server.Host.WindowsService
{
	/// <summary>The server as the Windows service manager runs it.</summary>
	public class CyveTorServerService : ServiceBase
	{
		private readonly WebHostController _webHostController;
		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

		public CyveTorServerService(WebHostController webHostController)
		{
			_webHostController = webHostController;
			ServiceName = WindowsServiceHelper.ServiceName;
		}

		protected override void OnStart(string[] args)
		{
			// No console output and no startup arguments. The token is canceled when the service
			// stops.
			_webHostController.Start(false, null, _cancellationTokenSource.Token);
		}

		protected override void OnStop()
		{
			// Cancels first so that work still running under the token ends, then stops the host.
			_cancellationTokenSource.Cancel();
			_webHostController.Stop();
		}
	}
}
