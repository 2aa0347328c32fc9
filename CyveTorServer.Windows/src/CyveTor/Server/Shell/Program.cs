/*
 * Entry point for the server executable. It chooses plain or JSON console output, decides the host
 * environment from the CyveTorServerHost variable and whether the session is interactive, then
 * loads settings layered from memory, a JSON file and defaults. After that it either runs the web
 * host as a Windows service or handles the console actions and an optional console host. The
 * process returns 0 on success, -1 when an action or the console host fails, and -2 when settings
 * setup throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Host.WindowsService;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Server.Shell;

namespace CyveTor.Server.Shell
{
	public class Program
	{
		/// <summary>
		/// Native error code carried by the exception when the user declines the elevation prompt;
		/// RunAsAdmin treats it as handled rather than failed.
		/// </summary>
		private const int Win32ErrorCanceledByUser = 1223;
		/// <summary>
		/// Started at type initialization, so the elapsed-time callback given to WebHostController
		/// counts from process start.
		/// </summary>
		private static readonly Stopwatch _appStopwatch = Stopwatch.StartNew();
		/// <summary>
		/// Shared token that the Ctrl+C handler cancels to stop the work started by the console
		/// host.
		/// </summary>
		private static readonly CancellationTokenSource _cancellationTokenSource = new System.Threading.CancellationTokenSource();

		public static int Main(string[] args)
		{
			var startupArguments = new ServerStartupArguments(args);
			int returnCode = Start(startupArguments);

			// Keeps the window open until a key is pressed so the output can still be read;
			// RunAsAdmin adds -wait to the arguments of the elevated copy it launches.
			if (startupArguments.Wait)
			{
				Console.WriteLine();
				Console.WriteLine("Press any key to continue...");
				Console.ReadKey(true);
			}

			return returnCode;
		}

		private static int Start(ServerStartupArguments startupArguments)
		{
			#region Console writer

			// Any value other than "json", null included, selects plain console output.
			var consoleOutputFormat = startupArguments.ConsoleOutputFormat;
			if (consoleOutputFormat == "json")
			{
				ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
			}
			else
			{
				ConsoleWriter.Output = new ConsoleWriterOutput();
			}

			#endregion

			#region Host configuration

			string cyveTorServerHostEnvValue = Environment.GetEnvironmentVariable("CyveTorServerHost");
			// IIS when the variable equals "iis" ignoring case; otherwise an interactive session
			// counts as a debug console and a non-interactive one as a Windows service.
			HostEnvironment.Type = cyveTorServerHostEnvValue.EqualsIgnoringCase("iis") ? HostEnvironmentType.Iis :
				Environment.UserInteractive ? HostEnvironmentType.DebugConsole : HostEnvironmentType.WindowsService;

			#endregion

			#region App settings

			GlobalAppSettings globalAppSettings;
			try
			{
				// A .install marker next to the executable moves the settings file to the common
				// application data folder; without it the file sits beside the executable.
				var fileName = Path.Combine(Paths.ApplicationDir, ".install");
				string settingsFilePath = File.Exists(fileName) ?
					Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyveTor\\Server\\CyveTorServerSettings.json") :
					Path.Combine(Paths.ApplicationDir, "CyveTorServerSettings.json");

				Paths.ApplicationSettingsDir = Path.GetDirectoryName(settingsFilePath);

				// Makes sure the settings folder exists before the file source is registered.
				if (!Directory.Exists(Paths.ApplicationSettingsDir))
				{
					Directory.CreateDirectory(Paths.ApplicationSettingsDir);
				}

				globalAppSettings = new GlobalAppSettings();
				globalAppSettings.AddSource(new MemorySettingsSource(new DynamicSettings()));
				globalAppSettings.AddSource(new FileSettingsSource(settingsFilePath));

				// Defaults that switch on both the activity report and the group report.
				var defaultSettings = new DynamicSettings()
					.Update("activityReport.enabled", "true")
					.Update("groupReport.enabled", "true");
				var defaultSource = new MemorySettingsSource(defaultSettings);

				globalAppSettings.SetDefaultSource(defaultSource);
			}
			catch (Exception ex)
			{
				// A failure while resolving paths or creating the folder ends startup with -2,
				// before any host is built.
				Console.WriteLine(ex);
				return -2;
			}

			#endregion

			var webHostController = new WebHostController(globalAppSettings, () => _appStopwatch.Elapsed);

			#region Running the application in IIS or windows service

			// In service mode none of the console actions apply; the method returns 0 once
			// WindowsServiceHelper.Run returns.
			if (HostEnvironment.Type == HostEnvironmentType.WindowsService)
			{
				webHostController.ResetWorkingDirectory();
				webHostController.Initialize();

				WindowsServiceHelper.Run(webHostController);

				return 0;
			}

			#endregion

			#region Running in console mode

			try
			{
				webHostController.Initialize();

				// Actions run in the order stop, uninstall, install, start, so one command can
				// reinstall and restart the service. When not admin, the elevated copy gets the
				// same arguments and does every requested action, so this process returns 0 after
				// it exits. If the launch fails, this process tries the action itself.
				if (startupArguments.Stop)
				{
					if (!RunningAsAdmin() && RunAsAdmin(startupArguments))
					{
						return 0;
					}

					if (!WindowsServiceHelper.Stop())
					{
						return -1;
					}
				}

				if (startupArguments.Uninstall)
				{
					if (!RunningAsAdmin() && RunAsAdmin(startupArguments))
					{
						return 0;
					}

					if (!WindowsServiceHelper.Uninstall())
					{
						return -1;
					}
				}

				if (startupArguments.Install)
				{
					if (!RunningAsAdmin() && RunAsAdmin(startupArguments))
					{
						return 0;
					}

					if (!WindowsServiceHelper.Install())
					{
						return -1;
					}
				}

				if (startupArguments.Start)
				{
					if (!RunningAsAdmin() && RunAsAdmin(startupArguments))
					{
						return 0;
					}

					if (!WindowsServiceHelper.Start())
					{
						return -1;
					}
				}

				if (startupArguments.ConsoleHost)
				{
					ConsoleWriter.Info("Starting console host...");

					var stopWaitHandle = new ManualResetEvent(false);

					// Cancelling the default termination keeps the process alive, so the code
					// after WaitOne can stop the web host in order.
					Console.CancelKeyPress += (sender, eventArgs) =>
					{
						eventArgs.Cancel = true; // Disable default Ctrl+C handling.
						_cancellationTokenSource.Cancel(); // Cancel all operations.
						stopWaitHandle.SafeSet();
					};

					string address = webHostController.Start(true, startupArguments, _cancellationTokenSource.Token);
					// An empty address means the host did not start, so there is no wait and Stop
					// runs at once.
					if (!string.IsNullOrEmpty(address))
					{
						Console.WriteLine("Press Ctrl+C to stop.");
						stopWaitHandle.WaitOne();
					}

					ConsoleWriter.Info("Stopping...");
					webHostController.Stop();
					ConsoleWriter.Info("Stopped.");
				}

				return 0;
			}
			catch (Exception exception)
			{
				// Any exception in console mode is logged and printed, and the process returns -1.
				ApplicationLog.WriteError(exception);
				Console.WriteLine(exception);
				return -1;
			}

			#endregion
		}

		private static bool RunningAsAdmin()
		{
			return new WindowsPrincipal(WindowsIdentity.GetCurrent()).
				IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// Relaunches this executable through the shell with the runas verb, which needs
		/// UseShellExecute, and blocks until the elevated copy exits. It returns true when that
		/// copy ran or the user cancelled, so the caller stops there. It returns false on other
		/// launch errors.
		/// </summary>
		private static bool RunAsAdmin(ServerStartupArguments startupArguments)
		{
			var processInfo = new ProcessStartInfo
			{
				Arguments = startupArguments.Arguments + " -wait",
				FileName = Environment.ProcessPath,
				UseShellExecute = true,
				Verb = "runas"
			};

			try
			{
				Process.Start(processInfo).WaitForExit();
				return true;
			}
			catch (System.ComponentModel.Win32Exception exception)
			{
				ApplicationLog.WriteError(exception);
				if (exception.NativeErrorCode == Win32ErrorCanceledByUser)
				{
					ConsoleWriter.Error("Canceled by user.");
					return true;
				}

				return false;
			}
		}
	}
}
