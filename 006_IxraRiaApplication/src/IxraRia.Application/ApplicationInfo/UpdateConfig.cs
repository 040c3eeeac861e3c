/*
 * Describes where release files and the release-info document live, how often to check for a new
 * version, and whether auto-update is on. The four factory methods pair a platform folder ("win"
 * or "mac") under the production or QA storage root with that platform's info file name and
 * interval, and all of them go through FromBaseUrl.
 */
using IxraRia.Configuration.Instance;

namespace IxraRia.Application.ApplicationInfo;

public sealed class UpdateConfig
{
    public required Uri ReleaseStorageUri { get; init; }
    public required Uri ReleaseInfoUri { get; init; }
    public TimeSpan NewVersionCheckInterval { get; init; } = ProdNewVersionCheckInterval;
    public bool AutoUpdateEnabled { get; init; } = true;


    public static readonly TimeSpan ProdNewVersionCheckInterval = TimeSpan.FromHours(12);
    public static readonly TimeSpan QaNewVersionCheckInterval = TimeSpan.FromMinutes(5);

    private static string ProdWinReleaseStorageUrl => ReleaseStorage.ProdUrl + "win" + '/';
    private static string QaWinReleaseStorageUrl => ReleaseStorage.QaUrl + "win" + '/';

    private static string ProdMacReleaseStorageUrl => ReleaseStorage.ProdUrl + "mac" + '/';
    private static string QaMacReleaseStorageUrl => ReleaseStorage.QaUrl + "mac" + '/';

    private static string WinReleaseInfoPath => "WinReleaseInfo_V1.json";
    private static string MacReleaseInfoPath => "MacReleaseInfo_V1.json";

    public static UpdateConfig CreateWinProd(bool autoUpdateEnabled = true)
        => FromBaseUrl(ProdWinReleaseStorageUrl, WinReleaseInfoPath,
            newVersionCheckInterval: ProdNewVersionCheckInterval,
            autoUpdateEnabled: autoUpdateEnabled);

    public static UpdateConfig CreateWinQa(bool autoUpdateEnabled = true)
        => FromBaseUrl(QaWinReleaseStorageUrl, WinReleaseInfoPath,
            newVersionCheckInterval: QaNewVersionCheckInterval,
            autoUpdateEnabled: autoUpdateEnabled);

    public static UpdateConfig CreateMacProd(bool autoUpdateEnabled = true)
        => FromBaseUrl(ProdMacReleaseStorageUrl, MacReleaseInfoPath,
            newVersionCheckInterval: ProdNewVersionCheckInterval,
            autoUpdateEnabled: autoUpdateEnabled);

    public static UpdateConfig CreateMacQa(bool autoUpdateEnabled = true)
        => FromBaseUrl(QaMacReleaseStorageUrl, MacReleaseInfoPath,
            newVersionCheckInterval: QaNewVersionCheckInterval,
            autoUpdateEnabled: autoUpdateEnabled);

    /// <summary>
    /// The trailing slash matters for relative resolution. A base path "/desktop/win" becomes
    /// "/desktop/win/", and the info file resolves to "/desktop/win/WinReleaseInfo_V1.json".
    /// Without the slash it would resolve to "/desktop/WinReleaseInfo_V1.json". Trimming a leading
    /// '/' from the relative path stops it from resolving against the host root. A null interval
    /// falls back to the 12-hour production value.
    /// </summary>
    public static UpdateConfig FromBaseUrl(string baseUri,
        string releaseInfoRelativePath,
        TimeSpan? newVersionCheckInterval = null,
        bool autoUpdateEnabled = true)
    {
        var ub = new UriBuilder(baseUri);
        if (!ub.Path.EndsWith('/')) ub.Path += "/";

        var baseUriResolved = ub.Uri;
        var releaseInfoUri = new Uri(baseUriResolved, releaseInfoRelativePath.TrimStart('/'));

        return new UpdateConfig()
        {
            ReleaseStorageUri = baseUriResolved,
            ReleaseInfoUri = releaseInfoUri,
            NewVersionCheckInterval = newVersionCheckInterval ?? ProdNewVersionCheckInterval,
            AutoUpdateEnabled = autoUpdateEnabled
        };
    }
}

/// <summary>
/// ProdUrl reads the instance options on every access and uses the built-in root only when the
/// option is null.
/// </summary>
internal static class ReleaseStorage
{
    public static string ProdUrl => ApplicationInstanceContext.Options.ReleaseStorageUrl ?? "https://files.example/desktop/";
    public const string QaUrl = "https://staging-desktop.example/qa/";
}
