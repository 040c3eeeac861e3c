using System.Runtime.CompilerServices;

namespace IxraRia.Common.Logging;

/// <summary>
/// Writes to the logger of the calling file, for code that keeps no logger of its own.
/// </summary>
internal static class Log
{
    public static void Warn(Exception exception, string message, object var1, object? var2 = null,
        [CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null,
        [CallerMemberName] string callerName = "", [CallerFilePath] string callerFilePath = "")
    {
        LogManager.GetLogger(callerFilePath).Warn(exception, message, var1, var2, null, null, var1Name, var2Name, null, null, callerName);
    }

    public static void Warn(string message, object? var1 = null, object? var2 = null,
        [CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null,
        [CallerMemberName] string callerName = "", [CallerFilePath] string callerFilePath = "")
    {
        LogManager.GetLogger(callerFilePath).Warn(message, var1, var2, null, null, var1Name, var2Name, null, null, callerName);
    }

    public static void Error(Exception exception, string message, object var1, object? var2 = null,
        [CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null,
        [CallerMemberName] string callerName = "", [CallerFilePath] string callerFilePath = "")
    {
        LogManager.GetLogger(callerFilePath).Error(exception, message, var1, var2, null, null, var1Name, var2Name, null, null, callerName);
    }
}
