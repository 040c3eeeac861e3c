using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.Configuration.Instance;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Manages the lifecycle of the external print monitor process.
/// Responsible for locating and launching <c>LanneTecPrintMonitor.exe</c>
/// after the user has authenticated.
/// </summary>
/// <remarks>
/// Lives in IxraRia.Uploads.Application because WinPrint functionality is strongly coupled
/// with uploads workflows and depends on upload-centric orchestration ownership.
/// Suppressed when <see cref="IxraRia.Configuration.Instance.ApplicationInstanceOptions.SkipPrintMonitorLaunch"/>
/// is set or in multi-instance mode.
/// </remarks>
public sealed class WinPrintMonitorManager : IPrintMonitorManager
{
	private const string PrintMonitorExeName = "LanneTecPrintMonitor.exe";
	private readonly WinPrintMonitorLauncher launcher;
	private readonly ILogger _logger;
	
	public WinPrintMonitorManager(WinPrintMonitorLauncher launcher)
	{
		this.launcher = launcher;
		_logger = LogManager.GetLogger();
	}

	public void EnsureStarted()
	{
		ApplicationInstanceOptions instanceOptions = ApplicationInstanceContext.Options;
		// Both opt-outs are checked before the disk is touched, and either one stops the launch.
		if (instanceOptions.SkipPrintMonitorLaunch)
		{
			_logger.Info("Print monitor launch skipped (/SkipPrintMonitorLaunch).");
			return;
		}
		if (instanceOptions.EnableMultiInstance)
		{
			_logger.Info("Print monitor launch skipped (multi-instance mode).");
			return;
		}

		// The monitor is expected beside the application's own binaries.
		var exePath = Path.Combine(AppContext.BaseDirectory, PrintMonitorExeName);
		if (!File.Exists(exePath))
		{
			// A missing executable is only a warning, and nothing is launched.
			_logger.Warn($"Print monitor executable not found; skipping.",exePath);
			return;
		}

		// The already-running check is done inside the launcher, so repeated calls do not start a
		// second monitor in the same session.
		launcher.EnsureRunning(exePath);
	}
}
