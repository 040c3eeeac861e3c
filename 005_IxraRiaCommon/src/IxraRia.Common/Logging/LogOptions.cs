using Microsoft.Extensions.Logging;
using Sentry.Extensibility;

namespace IxraRia.Common.Logging;

/// <summary>
/// What <see cref="LogManager.Configure"/> sets up besides the log files: Sentry, the retention pass, tracing
/// logs, the diagnostic store and an observer of the log events.
/// </summary>
public sealed class LogOptions
{
    /// <summary>All options off.</summary>
    public LogOptions()
    {
    }

    /// <param name="isStartupLog">The log of a start-up phase, before the application itself runs.</param>
    /// <param name="isBackgroundProcess">The log of a process that runs without a window.</param>
    /// <param name="enableFileLogging">Whether log files are written.</param>
    /// <param name="enableConsoleLogging">Whether the log is written to the console as well.</param>
    /// <param name="sentryExceptionFilter">The exceptions that are not sent to Sentry.</param>
    /// <param name="vendor">The vendor the telemetry is tagged with.</param>
    /// <param name="remoteConfigCachePath">The cached remote configuration the Sentry limits are read from.</param>
    /// <param name="observer">A provider that sees every log event as well.</param>
    /// <param name="managedInstall">Whether the installation is managed by an administrator.</param>
    public LogOptions(
        bool isStartupLog,
        bool isBackgroundProcess,
        bool enableFileLogging,
        bool enableConsoleLogging,
        IExceptionFilter? sentryExceptionFilter = null,
        string? vendor = null,
        string? remoteConfigCachePath = null,
        ILoggerProvider? observer = null,
        bool managedInstall = false)
    {
        IsStartupLog = isStartupLog;
        IsBackgroundProcess = isBackgroundProcess;
        EnableFileLogging = enableFileLogging;
        EnableConsoleLogging = enableConsoleLogging;
        ExceptionFilter = sentryExceptionFilter;
        Vendor = vendor;
        RemoteConfigCachePath = remoteConfigCachePath;
        Observer = observer;
        ManagedInstall = managedInstall;
    }

    public bool IsStartupLog { get; init; }

    public bool IsBackgroundProcess { get; init; }

    public bool EnableFileLogging { get; init; }

    public bool EnableConsoleLogging { get; init; }

    /// <summary>Whether error events go to Sentry, rate limited by <see cref="SentryRateLimit"/>.</summary>
    public bool EnableSentryLogging { get; init; }

    /// <summary>Whether logged exceptions are kept for display in the application.</summary>
    public bool EnableDiagnosticLogging { get; init; }

    /// <summary>Whether old log files are removed when logging is configured.</summary>
    public bool EnableRetentionPolicy { get; init; }

    /// <summary>Whether the trace logs of the drive are written.</summary>
    public bool EnableTracing { get; init; }

    /// <summary>The exceptions that are not sent to Sentry.</summary>
    public IExceptionFilter? ExceptionFilter { get; init; }

    public string? Vendor { get; init; }

    public bool ManagedInstall { get; init; }

    /// <summary>The cached remote configuration; without it the built-in Sentry limits apply.</summary>
    public string? RemoteConfigCachePath { get; init; }

    /// <summary>A provider that receives every log event besides the log files.</summary>
    public ILoggerProvider? Observer { get; init; }
}
