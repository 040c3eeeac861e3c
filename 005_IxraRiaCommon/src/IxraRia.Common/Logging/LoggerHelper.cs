using System.Runtime.CompilerServices;

namespace IxraRia.Common.Logging;

/// <summary>
/// Helpers for naming loggers.
/// </summary>
public static class LoggerHelper
{
    /// <summary>The source file of the caller, the category <see cref="LogManager.GetLogger"/> names a logger by.</summary>
    public static string GetCallerFilePath([CallerFilePath] string callerFilePath = "") => callerFilePath;
}
