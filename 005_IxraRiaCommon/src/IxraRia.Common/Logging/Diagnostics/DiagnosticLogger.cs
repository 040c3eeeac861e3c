/*
 * Turns Error and Critical log entries that carry an exception into LoggingException records and
 * adds them to the store, as long as the options enable it. It holds no state beyond the category,
 * options and store that the provider passes in.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace IxraRia.Common.Logging.Diagnostics;

using ILogger = Microsoft.Extensions.Logging.ILogger;

/// <summary>
/// Captures exceptions that are logged to be displayed in the application
/// </summary>
public class DiagnosticLogger(string categoryName, DiagnosticLoggingOptions options, IDiagnosticLoggingStore store) : ILogger
{
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string>? formatter)
    {
        if (!IsEnabled(logLevel)) return;
        // Entries with no exception are dropped, and state and formatter are never read.
        if (exception is null) return;

        var loggingException = CreateLoggingException(categoryName, logLevel, exception);
        store.Add(loggingException);
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        if (!options.IsEnabled) return false;

        return logLevel is LogLevel.Error or LogLevel.Critical;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
    {
        return null;
    }

    [return: NotNullIfNotNull(nameof(exception))]
    private static LoggingException? CreateLoggingException(string categoryName, LogLevel logLevel, Exception? exception)
    {
        if (exception is null) return null;

        // Recursing on InnerException until it is null mirrors the chain with one record per
        // level.
        var inner = CreateLoggingException(categoryName, logLevel, exception.InnerException);

        return new(categoryName, logLevel.ToString(), exception.GetType().ToString(), exception.Message, exception.StackTrace, inner);
    }
}
