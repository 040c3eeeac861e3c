using System.Runtime.InteropServices;

namespace IxraRia.Common.Tools;

/// <summary>
/// The operating system the process runs on.
/// </summary>
public static class SystemInfo
{
    public static bool IsWindows => OperatingSystem.IsWindows();

    public static bool IsMac => OperatingSystem.IsMacOS();

    /// <summary>One line describing the system for the log.</summary>
    public static string GetSystemInfo()
    {
        return $"OS: {RuntimeInformation.OSDescription}, OS architecture: {RuntimeInformation.OSArchitecture}, " +
               $"process architecture: {RuntimeInformation.ProcessArchitecture}, runtime: {RuntimeInformation.FrameworkDescription}, " +
               $"processors: {Environment.ProcessorCount}, 64-bit process: {Environment.Is64BitProcess}";
    }
}
