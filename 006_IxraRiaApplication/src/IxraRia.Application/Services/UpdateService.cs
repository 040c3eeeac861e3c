using System.Runtime.InteropServices;
using IxraRia.Application.ApplicationInfo;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services.Update;
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.Update;
using StaticAppInfo = IxraRia.Configuration.ApplicationInfo.StaticAppInfo;

namespace IxraRia.Application.Services;

/// <summary>
/// Reads the release feed: whether a newer release is published, and whether the running build is below the
/// minimal supported version (a critical update). Downloads the installer of the newest release and hands it
/// to the platform installer.
/// </summary>
internal sealed class UpdateService : IUpdateService
{
	private readonly IUpdateClient _updateClient;

	private readonly UpdateConfig _config;

	private readonly ISetupInstaller _setupInstaller;

	private readonly IApplicationShutdown _shutdown;

	private readonly ILogger _logger = LogManager.GetLogger();

	private volatile bool _hasCriticalUpdate;

	public event Action? UpdateRequired;

	public event Action<string>? NewerVersionFound;

	public UpdateService(IUpdateClient updateClient, UpdateConfig config, ISetupInstaller setupInstaller, IApplicationShutdown shutdown)
	{
		_updateClient = updateClient;
		_config = config;
		_setupInstaller = setupInstaller;
		_shutdown = shutdown;
	}

	/// <summary>
	/// A managed install (auto update switched off by the deployment) is updated by its administrator.
	/// </summary>
	public bool IsSelfInstallEnabled => _config.AutoUpdateEnabled;

	public bool HasCriticalUpdate => _hasCriticalUpdate;

	/// <summary>
	/// Reads the feed and updates <see cref="HasCriticalUpdate"/>; raises <see cref="UpdateRequired"/> for a
	/// critical update and <see cref="NewerVersionFound"/> for a newer release.
	/// </summary>
	/// <returns><see langword="true"/> when the feed was read and the answer computed.</returns>
	public async Task<bool> CheckForUpdates()
	{
		ReleaseInfo releaseInfo;
		try
		{
			releaseInfo = await _updateClient.GetReleaseInfo().ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.Warn(ex, "Failed to read the release feed.", _config.ReleaseInfoUri);
			return false;
		}

		if (releaseInfo == null)
		{
			return false;
		}

		var currentVersion = Normalize(StaticAppInfo.AppVersion);
		_hasCriticalUpdate = TryParseVersion(releaseInfo.MinimalSupportedVersion, out var minimalVersion) && currentVersion < minimalVersion;
		_logger.Info("Release feed read", currentVersion, releaseInfo.Version, releaseInfo.MinimalSupportedVersion, _hasCriticalUpdate);

		if (_hasCriticalUpdate)
		{
			UpdateRequired?.Invoke();
		}

		if (IsNewer(releaseInfo, currentVersion))
		{
			NewerVersionFound?.Invoke(releaseInfo.Version);
		}

		return true;
	}

	public async Task<NewVersionInfo> CheckForNewVersion(CancellationToken cancellationToken = default)
	{
		var releaseInfo = await _updateClient.GetReleaseInfo(cancellationToken).ConfigureAwait(false);
		if (releaseInfo == null || !IsNewer(releaseInfo, Normalize(StaticAppInfo.AppVersion)))
		{
			return null;
		}

		var downloadLink = new Uri(_config.ReleaseStorageUri, GetInstallerPath(releaseInfo).TrimStart('/')).ToString();
		return new NewVersionInfo(releaseInfo.Version, downloadLink);
	}

	/// <summary>
	/// Whether a release newer than the running build is published.
	/// </summary>
	public async Task<bool> IsUpdateRequired()
	{
		return await CheckForNewVersion().ConfigureAwait(false) != null;
	}

	public async Task<SetupInstallResult> RestartAndUpdate(UpdateTrigger trigger = UpdateTrigger.UserRequested)
	{
		_logger.Info("Updating the application", trigger, StaticAppInfo.AppVersion);

		string setupFilePath;
		try
		{
			var releaseInfo = await _updateClient.GetReleaseInfo().ConfigureAwait(false);
			var installerPath = GetInstallerPath(releaseInfo);
			setupFilePath = Path.Combine(ApplicationContext.AppData.UpdateFolder, Path.GetFileName(installerPath));
			Directory.CreateDirectory(ApplicationContext.AppData.UpdateFolder);

			_logger.Info("Downloading the installer", releaseInfo.Version, installerPath, setupFilePath);
			await _updateClient.DownloadSetupFile(installerPath, setupFilePath).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "Failed to download the installer.", trigger);
			return SetupInstallResult.Failed(ex.Message);
		}

		SetupInstallResult result;
		try
		{
			result = await _setupInstaller.InstallAsync(setupFilePath).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "Failed to install the downloaded update.", setupFilePath);
			return SetupInstallResult.Failed(ex.Message);
		}

		_logger.Info("Installer finished", result.Outcome, result.Details);
		if (result.Outcome == SetupInstallOutcome.HandedOff)
		{
			// The installer replaces the running build: it must not be held open.
			_shutdown.ExitImmediately(0);
		}

		return result;
	}

	private static bool IsNewer(ReleaseInfo releaseInfo, Version currentVersion)
	{
		return TryParseVersion(releaseInfo.Version, out var releaseVersion) && releaseVersion > currentVersion;
	}

	private static string GetInstallerPath(ReleaseInfo releaseInfo)
	{
		return RuntimeInformation.OSArchitecture == Architecture.Arm64 && !string.IsNullOrEmpty(releaseInfo.InstallerArm64Path)
			? releaseInfo.InstallerArm64Path
			: releaseInfo.InstallerX64Path;
	}

	private static bool TryParseVersion(string? value, out Version version)
	{
		version = null!;
		if (string.IsNullOrWhiteSpace(value) || !Version.TryParse(value.Trim(), out var parsed))
		{
			return false;
		}

		version = Normalize(parsed);
		return true;
	}

	// "5.1" and "5.1.0.0" name the same release as "5.1.0".
	private static Version Normalize(Version version)
	{
		return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
	}
}
