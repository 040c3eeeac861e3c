using static IxraRia.Configuration.ApplicationInfo;

namespace IxraRia.Application;

public static partial class ApplicationContext
{
/// <summary>
/// Provides static properties for application folder management, including paths for application, update, log, and
/// temporary directories.
/// </summary>
/// <remarks>The AppData class automatically initializes and ensures the existence of required folders when
/// accessed. It centralizes locations for application files, updates, logs, and temporary data, and provides
/// thread-safe access to folder statuses. All members are static and intended for global application use. Log and
/// temporary directory paths are settable at runtime.</remarks>
public static class AppData
{
    private static readonly object Lock = new();

    static AppData()
    {
        AppFolder = IxraRiaData.AppDataDir;
        UpdateFolder = IxraRiaData.AppDataUpdateDir;
        LogFolder = IxraRiaData.AppDataLogsDir;
        InstallLogsFolder = IxraRiaData.InstallLogsDir;
        TempDirectory = IxraRiaData.AppDataTempDir;

        lock (Lock)
        {
            if (!Directory.Exists(AppFolder)) Directory.CreateDirectory(AppFolder);
            if (!Directory.Exists(UpdateFolder)) Directory.CreateDirectory(UpdateFolder);
            if (!Directory.Exists(LogFolder)) Directory.CreateDirectory(LogFolder);
            if (!Directory.Exists(TempDirectory)) Directory.CreateDirectory(TempDirectory);
        }
    }

    public static string AppFolder { get; }
    public static string UpdateFolder { get; }
    public static string LogFolder { get; set; }
    public static string InstallLogsFolder { get; }
    public static string TempDirectory { get; set; }
}
}
