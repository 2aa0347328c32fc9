using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.Host.WindowsService
{
	/// <summary>Runs, installs, uninstalls, starts and stops the server as a Windows service (Windows only).</summary>
	public static class WindowsServiceHelper
	{
		public const string ServiceName = "CyveTorServer";
		/// <summary>
		/// How long Start and Stop wait for the service to reach the wanted status.
		/// </summary>
		private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(60);

		public static void Run(WebHostController webHostController)
		{
			ServiceBase.Run(new CyveTorServerService(webHostController));
		}

		public static bool Install()
		{
			// Installing an already installed service counts as success, and so does uninstalling
			// a missing one.
			if (IsInstalled())
			{
				ConsoleWriter.Info($"Service {ServiceName} is already installed.");
				return true;
			}

			ConsoleWriter.Info($"Installing service {ServiceName}...");
			// sc.exe needs the space after "binPath=", "start=" and "DisplayName=". The path is
			// quoted so it can hold spaces, and the service starts automatically.
			return RunServiceControl($"create {ServiceName} binPath= \"{Environment.ProcessPath}\" start= auto DisplayName= \"CyveTor Server\"");
		}

		public static bool Uninstall()
		{
			if (!IsInstalled())
			{
				ConsoleWriter.Info($"Service {ServiceName} is not installed.");
				return true;
			}

			ConsoleWriter.Info($"Uninstalling service {ServiceName}...");
			return RunServiceControl($"delete {ServiceName}");
		}

		public static bool Start()
		{
			return ChangeStatus("Starting", ServiceControllerStatus.Running, c => c.Start());
		}

		public static bool Stop()
		{
			return ChangeStatus("Stopping", ServiceControllerStatus.Stopped, c => c.Stop());
		}

		private static bool IsInstalled()
		{
			return ServiceController.GetServices().Any(s => s.ServiceName == ServiceName);
		}

		private static bool ChangeStatus(string action, ServiceControllerStatus status, Action<ServiceController> change)
		{
			if (!IsInstalled())
			{
				ConsoleWriter.Error($"Service {ServiceName} is not installed.");
				return false;
			}

			try
			{
				using (var controller = new ServiceController(ServiceName))
				{
					// If the service is already in the wanted status, that is success with no
					// change.
					if (controller.Status == status)
					{
						ConsoleWriter.Info($"Service {ServiceName} is already {status}.");
						return true;
					}

					ConsoleWriter.Info($"{action} service {ServiceName}...");
					change(controller);
					// After 60 s this throws. The exception is caught below, logged, and reported
					// as false.
					controller.WaitForStatus(status, StatusTimeout);
					ConsoleWriter.Info($"Service {ServiceName} is {status}.");
					return true;
				}
			}
			catch (Exception exception)
			{
				ApplicationLog.WriteError(exception);
				ConsoleWriter.Error(exception.Message);
				return false;
			}
		}

		private static bool RunServiceControl(string arguments)
		{
			var processInfo = new ProcessStartInfo("sc.exe", arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true
			};

			using (var process = Process.Start(processInfo))
			{
				// Output is read before WaitForExit so that a full output pipe cannot hold the
				// process.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					// On a non-zero exit code, the captured output is shown as the error.
					ConsoleWriter.Error(output.Trim());
					return false;
				}

				ConsoleWriter.Info("Done.");
				return true;
			}
		}
	}
}
