/*
 * Builds Serilog loggers for the process: a console logger, and a file logger that routes events
 * to separate rolling files by the exact logger name in their SourceContext property. The file
 * logger is a root configuration at Verbose that fans every event out to several sub-loggers, each
 * with its own filter, minimum level, path and retention. An event can land in more than one file;
 * for example, an Api warning goes to both the Api file and the errors file. Tracing adds three
 * more name-specific files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.File;

namespace IxraRia.Common.Logging;

internal static class SerilogConfigurator
{
    /// <summary>Size limit in bytes for main log files</summary>
    private const int MainLogFileSizeLimit = 5_242_880; // 5 MB

    /// <summary>Number of main log files to keep</summary>
    private const int MainLogFileCountLimit = 15;

    /// <summary>Size limit in bytes for custom log files</summary>
    private const int CustomLogFileSizeLimit = 1_048_576; // 1 MB

    /// <summary>Number of custom log files to keep</summary>
    private const int CustomLogFileCountLimit = 3;

    /// <summary>
    /// {Level:u3} prints the level as three upper-case letters, {ThreadId,2} right-aligns the
    /// enriched thread id in two columns, and {Message:lj} renders strings without quotes and
    /// objects as JSON.
    /// </summary>
    private const string DefaultLoggerOutputTemplate = "[{Timestamp:yyyy-MM-dd HH:mm:ss.ffff}] [{Level:u3}] [{ThreadId,2}] [{SourceContext}.{Message:lj}{NewLine}{Exception}";
    /// <summary>
    /// Same as the default but without level and thread id, and used only for the Api file.
    /// </summary>
    private const string ApiLoggerOutputTemplate = "[{Timestamp:yyyy-MM-dd HH:mm:ss.ffff}] [{SourceContext}.{Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// Files older than this are deleted even when they are under the count limit.
    /// </summary>
    private static readonly TimeSpan LogRetentionPeriod = TimeSpan.FromDays(30);

    /// <summary>
    /// Used in every file name, so different executables sharing a folder write separate files.
    /// </summary>
    private static string ProcessName => Process.GetCurrentProcess().ProcessName;

    /// <summary>
    /// Sends every level from Verbose up to the console, with no name routing.
    /// </summary>
    public static Serilog.ILogger BuildConsoleLogger()
    {
        return new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .Enrich.WithProcessId()
            .Enrich.WithThreadId()
            .Enrich.FromLogContext()
            .WriteTo.Console(outputTemplate: DefaultLoggerOutputTemplate)
            .CreateLogger();
    }

    public static Serilog.ILogger BuildFileLogger(string logFolder, bool enableTracing)
    {
        // Events from these names stay out of the main file. FileTree and PushChangesOperations
        // get files of their own only when tracing is on, so otherwise their events below Warning
        // are written nowhere. WinFileSystem is not listed, so it reaches the main file as well as
        // its tracing file.
        var routedLoggerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Api",
            "AnyCableClient",
            "Analytics",
            "FileTree",
            "PushChangesOperations"
        };

        // Four sub-loggers: the main file (Debug and up, all but routed names), the errors file
        // (Warning and up from every source, never rolled by date), the Api file (Api and
        // AnyCableClient at any level) and the analytics file (its own subfolder, with the smaller
        // size and count limits). Daily files get the period in their name, and a file that
        // reaches its size limit rolls into a new one with a sequence suffix.
        var configuration = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .Enrich.WithProcessId()
            .Enrich.WithThreadId()
            .Enrich.FromLogContext()
            .WriteTo.Logger(configuration =>
                configuration
                    .Filter.ByExcluding(logEvent => IsFromLogger(logEvent, routedLoggerNames))
                    .WriteTo.File(
                        Path.Combine(logFolder, $"{ProcessName}_.log"),
                        rollingInterval: RollingInterval.Day,
                        rollOnFileSizeLimit: true,
                        fileSizeLimitBytes: MainLogFileSizeLimit,
                        retainedFileCountLimit: MainLogFileCountLimit,
                        restrictedToMinimumLevel: LogEventLevel.Debug,
                        retainedFileTimeLimit: LogRetentionPeriod,
                        outputTemplate: DefaultLoggerOutputTemplate
                    )
            )
            .WriteTo.Logger(configuration =>
                configuration.WriteTo.File(
                    Path.Combine(logFolder, $"{ProcessName}_Errors.log"),
                    rollingInterval: RollingInterval.Infinite,
                    rollOnFileSizeLimit: true,
                    fileSizeLimitBytes: MainLogFileSizeLimit,
                    retainedFileCountLimit: MainLogFileCountLimit,
                    retainedFileTimeLimit: LogRetentionPeriod,
                    restrictedToMinimumLevel: LogEventLevel.Warning,
                    outputTemplate: DefaultLoggerOutputTemplate
                )
            )
            .WriteTo.Logger(configuration =>
                configuration
                    .Filter.ByIncludingOnly(logEvent => IsFromLogger(logEvent, "Api") || IsFromLogger(logEvent, "AnyCableClient"))
                    .WriteTo.File(
                        Path.Combine(logFolder, $"{ProcessName}_Api_.log"),
                        rollingInterval: RollingInterval.Day,
                        rollOnFileSizeLimit: true,
                        fileSizeLimitBytes: MainLogFileSizeLimit,
                        retainedFileCountLimit: MainLogFileCountLimit,
                        retainedFileTimeLimit: LogRetentionPeriod,
                        outputTemplate: ApiLoggerOutputTemplate
                    )
            )
            .WriteTo.Logger(configuration =>
                configuration
                    .Filter.ByIncludingOnly(logEvent => IsFromLogger(logEvent, "Analytics"))
                    .WriteTo.File(
                        Path.Combine(logFolder, "analytics", $"{ProcessName}_Analytics_.log"),
                        rollingInterval: RollingInterval.Day,
                        rollOnFileSizeLimit: true,
                        fileSizeLimitBytes: CustomLogFileSizeLimit,
                        retainedFileCountLimit: CustomLogFileCountLimit,
                        restrictedToMinimumLevel: LogEventLevel.Debug,
                        retainedFileTimeLimit: LogRetentionPeriod,
                        outputTemplate: DefaultLoggerOutputTemplate
                    )
            );

        // Each tracing file uses Infinite rolling, so it splits only on size and keeps at most
        // three 1 MB files.
        if (enableTracing)
        {
            configuration = configuration
                .WriteTo.Logger(configuration =>
                    configuration
                        .Filter.ByIncludingOnly(logEvent => IsFromLogger(logEvent, "WinFileSystem"))
                        .WriteTo.File(
                            Path.Combine(logFolder, $"{ProcessName}_WinFileSystem.log"),
                            rollingInterval: RollingInterval.Infinite,
                            rollOnFileSizeLimit: true,
                            fileSizeLimitBytes: CustomLogFileSizeLimit,
                            retainedFileCountLimit: CustomLogFileCountLimit,
                            retainedFileTimeLimit: LogRetentionPeriod,
                            outputTemplate: DefaultLoggerOutputTemplate)
                )
                .WriteTo.Logger(configuration =>
                    configuration
                        .Filter.ByIncludingOnly(logEvent => IsFromLogger(logEvent, "FileTree"))
                        .WriteTo.File(
                            Path.Combine(logFolder, $"{ProcessName}_FileTree.log"),
                            rollingInterval: RollingInterval.Infinite,
                            rollOnFileSizeLimit: true,
                            fileSizeLimitBytes: CustomLogFileSizeLimit,
                            retainedFileCountLimit: CustomLogFileCountLimit,
                            retainedFileTimeLimit: LogRetentionPeriod,
                            outputTemplate: DefaultLoggerOutputTemplate)
                )
                .WriteTo.Logger(configuration =>
                    configuration
                        .Filter.ByIncludingOnly(logEvent => IsFromLogger(logEvent, "PushChangesOperations"))
                        .WriteTo.File(
                            Path.Combine(logFolder, $"{ProcessName}_PushChangesOperations.log"),
                            rollingInterval: RollingInterval.Infinite,
                            rollOnFileSizeLimit: true,
                            fileSizeLimitBytes: CustomLogFileSizeLimit,
                            retainedFileCountLimit: CustomLogFileCountLimit,
                            retainedFileTimeLimit: LogRetentionPeriod,
                            outputTemplate: DefaultLoggerOutputTemplate)
                );
        }
        
        return configuration.CreateLogger();
    }

    /// <summary>
    /// Matches the whole SourceContext string ignoring case: api matches "Api", but Sync.Api does
    /// not.
    /// </summary>
    private static bool IsFromLogger(LogEvent logEvent, string loggerName)
    {
        if (logEvent.Properties.TryGetValue("SourceContext", out var sourceContextProperty)
         && sourceContextProperty is ScalarValue { Value: string sourceContext })
        {
            return string.Equals(sourceContext, loggerName, StringComparison.OrdinalIgnoreCase);
        }

        // Events with no SourceContext, or a non-string one, match nothing, so they fall to the
        // main and errors files.
        return false;
    }

    /// <summary>
    /// Same match against a set; the set's OrdinalIgnoreCase comparer makes Contains
    /// case-insensitive.
    /// </summary>
    private static bool IsFromLogger(LogEvent logEvent, HashSet<string> loggerNames)
    {
        if (logEvent.Properties.TryGetValue("SourceContext", out var sourceContextProperty)
         && sourceContextProperty is ScalarValue { Value: string sourceContext })
        {
            return loggerNames.Contains(sourceContext);
        }

        return false;
    }
}
