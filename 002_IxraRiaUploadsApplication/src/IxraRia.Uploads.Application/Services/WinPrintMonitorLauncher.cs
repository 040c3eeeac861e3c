using System.Diagnostics;
using IxraRia.Common.Diagnostics;
using IxraRia.Common.Logging;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Windows print monitor launcher: starts
/// <c>LanneTecPrintMonitor.exe</c> via <see cref="Process.Start(ProcessStartInfo)"/>
/// with <c>UseShellExecute = true</c>, passing <c>/RegisterAutoRun</c>
/// so the monitor registers itself for startup before doing any work.
/// </summary>
public sealed class WinPrintMonitorLauncher
{
	private const string RegisterAutoRunArgument = "/RegisterAutoRun";

	private readonly ILogger _logger = LogManager.GetLogger();

	/// <summary>
	/// Starts the print monitor at <paramref name="exePath"/> if it is not already running in the current Windows session.
	/// </summary>
	public void EnsureRunning(string exePath)
	{
		// No failure reaches the caller; a launch problem is only logged.
		try
		{
			var processName = Path.GetFileNameWithoutExtension(exePath);
			// Matches by executable name without extension. A monitor running in another Windows
			// session does not count, and one is started here.
			if (SessionProcess.IsRunningInCurrentSession(processName))
			{
				_logger.Debug("Print monitor already running in this session.");
				return;
			}

			var startInfo = new ProcessStartInfo(exePath)
			{
				UseShellExecute = true,
				Arguments = RegisterAutoRunArgument
			};
			// The returned process is neither kept nor awaited.
			Process.Start(startInfo);
			_logger.Info("Print monitor launched.", exePath);
		}
		catch (Exception e)
		{
			_logger.Error(e, $"Failed to launch print monitor.");
		}
	}
}
