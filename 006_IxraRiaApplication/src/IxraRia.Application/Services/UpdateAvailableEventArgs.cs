namespace IxraRia.Application.Services;

/// <summary>
/// Event args indicating an update is available, containing version and download information.
/// </summary>
/// <param name="Version">The version of the available update.</param>
/// <param name="DownloadLink">A URI pointing to the location where the update can be downloaded.</param>
public record UpdateAvailableEventArgs(string Version, string DownloadLink);
