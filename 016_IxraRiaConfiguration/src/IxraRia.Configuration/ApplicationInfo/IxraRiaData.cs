using IxraRia.Configuration.Deployment;
using IxraRia.Configuration.Instance;
using IxraRia.Configuration.Utils;

namespace IxraRia.Configuration;

// Reached as ApplicationInfo.IxraRiaData / ApplicationInfo.StaticAppInfo after using IxraRia.Configuration.
public static partial class ApplicationInfo
{

/// <summary>
/// Resolves user-level (<see cref="AppDataDir"/>) and system-level (<see cref="CommonAppDataDir"/>) folders.
///
/// When <see cref="DeploymentConfig.AppDataRoot"/> is set, <see cref="AppDataDir"/> and
/// <see cref="UnredirectedAppDataDir"/> land at
/// <c>AppDataRoot\&lt;USERDOMAIN&gt;.&lt;USERNAME&gt;\TaxDomeApp\</c> so different users on
/// one host share the disk without clobbering each other.
/// </summary>
public static class IxraRiaData
{
    /// <summary>
    /// IxraRia local app's data directory. Uses the instance profile path when set, then the per-user
    /// redirect; falls back to <c>Environment.SpecialFolder.ApplicationData\IxraRia</c>.
    /// </summary>
    public static string AppDataDir =>
        ApplicationInstanceContext.Options.ProfilePath switch
        {
            { Length: > 0 } vhdProfile => vhdProfile,
            _ when DeploymentConfig.AppDataRoot is { Length: > 0 } root => PerUserAppDataDir(root),
            _ => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxraRia"),
        };

    /// <summary>
    /// IxraRia local app's data directory shared by all users. Lives under
    /// <c>Environment.SpecialFolder.CommonApplicationData\IxraRia</c>, or under
    /// <c>/Library/Application Support</c> on macOS.
    /// </summary>
    public static string CommonAppDataDir =>
        Path.Combine(
            OperatingSystem.IsMacOS()
                ? "/Library/Application Support"
                : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IxraRia"
        );

    /// <summary>
    /// Install-time operation logs location, under <see cref="CommonAppDataDir"/>.
    /// </summary>
    public static string InstallLogsDir => Path.Combine(CommonAppDataDir, "InstallLogs");

    /// <summary>
    /// User app data folder without the instance profile path. With a redirect set this lands under the
    /// per-user segment; otherwise falls back to the user's roaming app data.
    /// </summary>
    public static string UnredirectedAppDataDir =>
        string.IsNullOrEmpty(DeploymentConfig.AppDataRoot)
            ? Path.Combine(ResolveUnredirectedUserAppDataRoamingPath(), "IxraRia")
            : PerUserAppDataDir(DeploymentConfig.AppDataRoot);

    /// <summary>
    /// Per-user log folder; lives under <see cref="AppDataDir"/>.
    /// </summary>
    public static string AppDataLogsDir => Path.Combine(AppDataDir, "logs");

    /// <summary>
    /// Per-user updater staging folder; lives under <see cref="AppDataDir"/>.
    /// </summary>
    public static string AppDataUpdateDir => Path.Combine(AppDataDir, "update");

    /// <summary>
    /// The cache follows AppDataDir, so each instance profile path or per-user redirect keeps its
    /// own copy.
    /// </summary>
    public static string RemoteConfigCachePath => Path.Combine(AppDataDir, "remote-config.data");

    /// <summary>
    /// Also under AppDataDir, so temp files are separated per profile the same way.
    /// </summary>
    public static string AppDataTempDir => Path.Combine(AppDataDir, "temp");

    /// <summary>
    /// Built on UnredirectedAppDataDir, not AppDataDir, so the instance profile path is ignored and
    /// all instances of one user share one print folder.
    /// </summary>
    public static string AppDataPrintDir => Path.Combine(UnredirectedAppDataDir, "print");

    /// <summary>
    /// Output and PDF (below) always sit side by side under the same print folder.
    /// </summary>
    public static string AppDataPrintOutputDir => Path.Combine(AppDataPrintDir, "Output");

    public static string AppDataPrintPdfDir => Path.Combine(AppDataPrintDir, "PDF");

    /// <summary>
    /// Maps <paramref name="appDataRoot"/> to the user-private app folder under it.
    /// The middle segment is the current Windows user's <c>USERDOMAIN.USERNAME</c>;
    /// each segment has invalid path characters stripped.
    /// </summary>
    private static string PerUserAppDataDir(string appDataRoot) =>
        Path.Combine(appDataRoot, PerUserFolderName(), "IxraRia");

    /// <summary>
    /// <c>&lt;UserDomainName&gt;.&lt;UserName&gt;</c> with any character not allowed in a
    /// Windows path element replaced by <c>_</c>. Both fields come from the OS so they're
    /// nominally already safe but a single sanitization pass keeps the path well-formed
    /// even if an unusual account name slips through.
    /// </summary>
    private static string PerUserFolderName()
    {
        // The dot is not an invalid file-name character, so it survives the pass below. Example:
        // domain "DOMAIN" and user "user" give "DOMAIN.user".
        var raw = $"{Environment.UserDomainName}.{Environment.UserName}";
        // The invalid set includes the directory separator, so neither field can add an extra
        // folder level under the root.
        foreach (var bad in Path.GetInvalidFileNameChars())
        {
            // Each character is replaced one for one, so the length never changes. On Windows
            // "A:B" becomes "A_B".
            raw = raw.Replace(bad, '_');
        }
        return raw;
    }

    /// <summary>
    /// Returns the user's roaming app data folder, based on the resolved user profile path on Windows.
    /// </summary>
    private static string ResolveUnredirectedUserAppDataRoamingPath() =>
        OperatingSystem.IsWindows()
            ? Path.Combine(UserProfile.ResolveCurrentUserProfilePath(), "AppData", "Roaming")
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
}
}
