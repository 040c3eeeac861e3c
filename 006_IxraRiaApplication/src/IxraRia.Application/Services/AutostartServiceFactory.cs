using System.ComponentModel;
using System.Runtime.Versioning;
using Microsoft.Win32;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using StaticAppInfo = IxraRia.Configuration.ApplicationInfo.StaticAppInfo;

namespace IxraRia.Application.Services;

/// <summary>
/// Resolves the autostart service for the running OS.
/// </summary>
internal static class AutostartServiceFactory
{
	public static IAutostartService Create()
	{
		if (OperatingSystem.IsWindows())
		{
			return new WindowsAutostartService();
		}

		return new UnsupportedAutostartService();
	}
}

/// <summary>
/// The per-user logon autostart of Windows: the <c>Run</c> value under HKCU and the <c>StartupApproved</c> flag
/// Windows (Task Manager) keeps beside it.
/// </summary>
[SupportedOSPlatform("windows")]
[Localizable(false)]
internal sealed class WindowsAutostartService : IAutostartService
{
	private readonly ILogger _logger = LogManager.GetLogger();

	public bool IsSupported => true;

	public bool IsEnabled => ReadRunValue() != null && !IsSwitchedOff();

	private static string ExpectedRunValue => $"\"{StaticAppInfo.AppExecutablePath}\"";

	public void SetEnabled(bool enabled)
	{
		using var runKey = Registry.CurrentUser.CreateSubKey(AutostartRegistryPaths.RunKeyPath, writable: true);
		using var approvedKey = Registry.CurrentUser.CreateSubKey(AutostartRegistryPaths.StartupApprovedKeyPath, writable: true);

		if (enabled)
		{
			runKey.SetValue(AutostartRegistryPaths.RunValueName, ExpectedRunValue, RegistryValueKind.String);
			approvedKey.DeleteValue(AutostartRegistryPaths.RunValueName, throwOnMissingValue: false);
		}
		else
		{
			runKey.DeleteValue(AutostartRegistryPaths.RunValueName, throwOnMissingValue: false);
			approvedKey.SetValue(AutostartRegistryPaths.RunValueName, StartupApprovedState.SwitchedOffAt(DateTime.UtcNow),
				RegistryValueKind.Binary);
		}

		_logger.Info("Autostart set", enabled);
	}

	public void EnsureRegistered()
	{
		try
		{
			if (IsSwitchedOff())
			{
				_logger.Info("Autostart is switched off by the user; it stays off.");
				return;
			}

			if (ReadRunValue() == ExpectedRunValue)
			{
				return;
			}

			using var runKey = Registry.CurrentUser.CreateSubKey(AutostartRegistryPaths.RunKeyPath, writable: true);
			runKey.SetValue(AutostartRegistryPaths.RunValueName, ExpectedRunValue, RegistryValueKind.String);
			_logger.Info("Autostart registered", ExpectedRunValue);
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "Failed to register the autostart.");
		}
	}

	private static string? ReadRunValue()
	{
		using var runKey = Registry.CurrentUser.OpenSubKey(AutostartRegistryPaths.RunKeyPath);
		return runKey?.GetValue(AutostartRegistryPaths.RunValueName) as string;
	}

	private static bool IsSwitchedOff()
	{
		using var approvedKey = Registry.CurrentUser.OpenSubKey(AutostartRegistryPaths.StartupApprovedKeyPath);
		return StartupApprovedState.IsDisabled(approvedKey?.GetValue(AutostartRegistryPaths.RunValueName) as byte[]);
	}
}
