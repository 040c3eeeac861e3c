/*
 * Reads the environment name from a ".env" file in the app data folder once, at construction. The
 * whole file is trimmed and used as the name. A missing, empty or unreadable file gives null. IsQa
 * is true only for "qa", ignoring case.
 */
using static IxraRia.Configuration.ApplicationInfo;

namespace IxraRia.Application.ApplicationInfo;

internal sealed class FileAppEnvironment : IAppEnvironment
{
    private const string EnvironmentFileName = ".env";

    public FileAppEnvironment()
    {
        EnvironmentName = TryReadEnvironmentFromFile();
        IsQa = string.Equals(EnvironmentName, "qa", StringComparison.OrdinalIgnoreCase);
    }

    public string? EnvironmentName { get; }
    public bool IsQa { get; }


    private static string? TryReadEnvironmentFromFile()
    {
        try
        {
            var envPath = Path.Combine(IxraRiaData.AppDataDir, EnvironmentFileName);

            if (!File.Exists(envPath)) return null;

            var line = File.ReadAllText(envPath).Trim();
            return string.IsNullOrEmpty(line) ? null : line;
        }
        catch
        {
            return null;
        }
    }
}
