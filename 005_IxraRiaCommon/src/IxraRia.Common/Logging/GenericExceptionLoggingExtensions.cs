using System.Runtime.CompilerServices;

namespace IxraRia.Common.Logging;

/// <summary>
/// Logs an exception that a catch-all handler caught: its type is not known in advance, so it is written as an
/// error with the handler's message and values.
/// </summary>
public static class GenericExceptionLoggingExtensions
{
    public static void LogGenericException(this ILogger logger, Exception exception, string message,
        object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null,
        [CallerArgumentExpression(nameof(var1))] string? var1Name = null,
        [CallerArgumentExpression(nameof(var2))] string? var2Name = null,
        [CallerArgumentExpression(nameof(var3))] string? var3Name = null,
        [CallerArgumentExpression(nameof(var4))] string? var4Name = null,
        [CallerMemberName] string callerName = "")
    {
        if (var1 is null && var2 is null && var3 is null && var4 is null)
        {
            logger.Error(exception, message);
            return;
        }

        logger.Error(exception, message, var1 ?? string.Empty, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, callerName);
    }

    /// <summary>Logs the exception as <see cref="LogGenericException(ILogger, Exception, string, object?, object?, object?, object?, string?, string?, string?, string?, string)"/> does.</summary>
    public static void LogGenericException(this Exception exception, ILogger logger, string message,
        object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null,
        [CallerArgumentExpression(nameof(var1))] string? var1Name = null,
        [CallerArgumentExpression(nameof(var2))] string? var2Name = null,
        [CallerArgumentExpression(nameof(var3))] string? var3Name = null,
        [CallerArgumentExpression(nameof(var4))] string? var4Name = null,
        [CallerMemberName] string callerName = "")
    {
        logger.LogGenericException(exception, message, var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, callerName);
    }
}
