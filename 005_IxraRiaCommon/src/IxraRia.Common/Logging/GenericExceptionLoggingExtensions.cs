using System.Runtime.CompilerServices;

namespace IxraRia.Common.Logging;

/// <summary>
/// Logs an exception that a catch-all handler caught: its type is not known in advance, so it is written as an
/// error with the handler's message and values.
/// </summary>
public static class GenericExceptionLoggingExtensions
{
    public static void LogGenericException(this ILogger logger, Exception exception, string message,
        object? var1 = null, object? var2 = null,
        [CallerArgumentExpression(nameof(var1))] string? var1Name = null,
        [CallerArgumentExpression(nameof(var2))] string? var2Name = null,
        [CallerMemberName] string callerName = "")
    {
        if (var1 is null && var2 is null)
        {
            logger.Error(exception, message);
            return;
        }

        logger.Error(exception, message, var1 ?? string.Empty, var2, null, null, var1Name, var2Name, null, null, callerName);
    }

    /// <summary>Logs the exception as <see cref="LogGenericException(ILogger, Exception, string, object?, object?, string?, string?, string)"/> does.</summary>
    public static void LogGenericException(this Exception exception, ILogger logger, string message,
        object? var1 = null, object? var2 = null,
        [CallerArgumentExpression(nameof(var1))] string? var1Name = null,
        [CallerArgumentExpression(nameof(var2))] string? var2Name = null,
        [CallerMemberName] string callerName = "")
    {
        logger.LogGenericException(exception, message, var1, var2, var1Name, var2Name, callerName);
    }
}
