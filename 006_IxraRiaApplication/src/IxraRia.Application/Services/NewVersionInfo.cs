namespace IxraRia.Application.Services;

/// <summary>
/// A release newer than the running build, as the release feed announces it.
/// </summary>
/// <param name="Version">The version of the release.</param>
/// <param name="DownloadLink">Where the installer of the release is downloaded from.</param>
public record NewVersionInfo(string Version, string DownloadLink);
