using System.ComponentModel;
using System.Reflection;

using IxraRia.Common.ApplicationInfo;

namespace IxraRia.Configuration;

// Reached as ApplicationInfo.IxraRiaData / ApplicationInfo.StaticAppInfo after using IxraRia.Configuration.
public static partial class ApplicationInfo
{

/// <summary>
/// Static metadata about the current application.
/// </summary>
[Localizable(false)]
public static class StaticAppInfo
{
    /// <summary>
    /// All metadata below comes from the assembly that holds this class, not from the entry
    /// assembly.
    /// </summary>
    public static Assembly Assembly => typeof(StaticAppInfo).Assembly;

    /// <summary>
    /// BaseDirectory usually ends with a separator. Trimming it gives AppDir no trailing separator,
    /// which keeps string comparisons and concatenation predictable.
    /// </summary>
    public static string AppDir => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// File name of the application executable.
    /// </summary>
    public static string AppExecutableName => "LanneTec.exe";

    /// <summary>
    /// "LanneTec.exe" gives "LanneTec", the extension-free form a process name takes.
    /// </summary>
    public static string AppProcessName => Path.GetFileNameWithoutExtension(AppExecutableName);

    public static string AppExecutablePath => Path.Combine(AppDir, AppExecutableName);

    /// <summary>
    /// Name of the application. This name must be invariant and unlocalized, and must only contain
    /// URI-safe characters for uses of app name in URLs (spaces are fine).
    /// </summary>
    public static string AppName => Assembly.GetProductName();

    /// <summary>
    /// Company name. This name must be invariant and unlocalized, and must only contain
    /// URI-safe characters.
    /// </summary>
    public static string AppCompanyName => Assembly.GetCompanyName();

    /// <summary>
    /// Id of the platform version.
    /// </summary>
    public static Version AppVersion => Assembly.GetVersion();

    /// <summary>
    /// Full semantic version of the app build.
    /// </summary>
    public static string AppInformationalVersion => Assembly.GetInformationalVersion();

    /// <summary>
    /// App/Window title. This name must be invariant and unlocalized, and must only contain URI-safe
    /// characters.
    /// </summary>
    public static string AppTitle => AppName;

    /// <summary>
    /// App/Window title with app version. This name must be invariant and unlocalized, and must only contain URI-safe
    /// characters.
    /// </summary>
    public static string AppTitleWithVersion => $"{AppTitle} v.{AppVersion.ToString(3)}";

    /// <summary>
    /// With this guard, platform analyzers treat a true result as running on Windows, so
    /// Windows-only calls inside an IsWindowsApp check raise no warning.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatformGuard("windows")]
    public static bool IsWindowsApp => OperatingSystem.IsWindows();

    [System.Runtime.Versioning.SupportedOSPlatformGuard("macos")]
    public static bool IsMacApp => OperatingSystem.IsMacOS();

    /// <summary>
    /// Every platform other than Windows and macOS, Linux included, reports "Unknown".
    /// </summary>
    public static string OsType => IsWindowsApp ? "Windows" : IsMacApp ? "MacOS" : "Unknown";
}
}
