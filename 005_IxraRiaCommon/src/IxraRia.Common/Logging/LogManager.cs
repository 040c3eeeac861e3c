using Microsoft.Extensions.Logging;
using Sentry.Extensions.Logging;
using Serilog;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using IxraRia.Common.IO;
using IxraRia.Common.Logging.Diagnostics;
using IxraRia.Common.Telemetry;

namespace IxraRia.Common.Logging;

/// <summary>
/// Provides centralized logging services by wrapping an underlying Microsoft.Extensions.Logging-compatible logging framework.
/// This class resolves the appropriate log file path and initializes loggers with the required categories and file names.
/// </summary>
/// <remarks>
/// LogManager abstracts the logging infrastructure, ensuring consistent logger creation and log file placement.
/// Consumers can obtain categorized loggers and write to standard logging targets (file, Sentry, console)
/// without depending directly on the logging implementation.
/// </remarks>
public static class LogManager
{
	/// <summary>
	/// One lock serializes Configure, Release and the lazy fallback install, so a factory swap
	/// never interleaves with another swap or with the console fallback being created.
	/// </summary>
	private static readonly object ConfigureLock = new();

	//configured lazily when not using the configure(). That case the logger will write only to console sink.
	private static ILoggerFactory? _loggerFactory;

	// Rate limit used by the Sentry dispatch of the configured file logger factory.
	private static SentryRateLimit? _sentryRateLimit;

	/// <summary>
	/// Observer provider registered via <see cref="LogOptions.Observer"/>; disposed when replaced
	/// on <see cref="Release"/>/<see cref="Configure"/>.
	/// </summary>
	private static ILoggerProvider? _observer;

	/// <summary>
	/// Gets a logger instance, automatically using the caller's filename as the category name.
	/// This simplifies logging by removing the need to manually specify context.
	/// </summary>
	/// <remarks>
	/// Obtains a logger instance scoped to the calling file by using [CallerFilePath] so that
	/// the logger category automatically reflects the originating file without explicit arguments.
	/// </remarks>
	/// <param name="callerFilePath">The source file path of the caller, injected automatically by the compiler for logger categorization.</param>
	/// <returns>An <see cref="ILogger"/> instance configured for the calling file.</returns>
	public static ILogger GetLogger([CallerFilePath] string callerFilePath = "")
	{
		// The category is the bare file name, e.g. "/src/App/Worker.cs" becomes "Worker"; the
		// default empty path yields an empty category.
		var className = Path.GetFileNameWithoutExtension(callerFilePath);
		return CreateLoggerCore(className);
	}

	/// <summary>
	/// Gets a logger instance with a specified category name for clarity or custom purposes,
	/// such as for trace tracking logs.
	/// </summary>
	/// <param name="loggerName">An explicit category name.</param>
	/// <returns>An <see cref="ILogger"/> instance.</returns>
	public static ILogger GetCustomLogger(string loggerName)
	{
		return CreateLoggerCore(loggerName);
	}

	/// <summary>
	/// Configures the logging system to write log files to the specified folder.
	/// This method must be called before logging can be performed.
	/// In most cases this log functionality enough to setup everything and application can
	/// perform logging.
	/// </summary>
	/// <remarks>
	/// Safe to call repeatedly: reconfiguring disposes the previously installed logger factory.
	/// </remarks>
	/// <param name="logFolder">The absolute path of the folder where log files will be saved.</param>
	/// <param name="logOptions">
	/// Optional logging options. When null, all option flags are off.
	/// </param>
	/// <exception cref="ArgumentException"><paramref name="logFolder"/> is a filesystem root (see <see cref="PathUtils.ValidateNonRootPath"/>).</exception>
	public static void Configure(string logFolder, LogOptions? logOptions = null)
	{
		// Resolved before the lock and before validation, so relative input is taken against the
		// current directory at call time and the checks see the normalized path.
		var resolvedFolder = Path.GetFullPath(logFolder);

		lock (ConfigureLock)
		{
			// With no options every flag is off and observer, vendor and filter are null.
			ConfigureCore(resolvedFolder, logOptions ?? new LogOptions(false, false, false, false, null, null, null, null, false));
		}
	}

	/// <summary>
	/// Releases the loggers installed by <see cref="Configure"/>, returning
	/// subsequent <see cref="GetLogger(string)"/>/<see cref="GetCustomLogger"/> calls to lazy
	/// console-only logging.
	/// </summary>
	/// <remarks>
	/// Calling it when nothing is configured is a no-op. Invoke once at application shutdown so
	/// buffered log lines are flushed and no file handles stay locked.
	/// </remarks>
	public static void Release()
	{
		lock (ConfigureLock)
		{
			ReleaseCore();
		}
	}

	/// <summary>
	/// Builds the file-backed resources (retention pass, rate limit, sinks, optional observer) and swaps
	/// them in, disposing the previous logger factory, rate limit and observer.
	/// </summary>
	[MemberNotNull(nameof(_loggerFactory))]
	private static void ConfigureCore(string resolvedFolder, LogOptions logOptions)
	{
		// Both checks run before the retention pass or any sink touches the folder, so a rejected
		// path changes nothing and the previous configuration stays installed.
		PathUtils.ValidateNonRootPath(resolvedFolder);
		PathUtils.ValidatePathDoesNotContainTraversals(resolvedFolder);

		if (logOptions.EnableRetentionPolicy)
		{
			LogRetentionPolicy.Apply(resolvedFolder);
		}

		// Built before the factory because the Sentry throttle captures it; if factory creation
		// throws, it is disposed here and the old factory and rate limit stay in place.
		var sentryRateLimit = SentryRateLimit.CreateOrNull(resolvedFolder, logOptions);
		ILoggerFactory? newLoggerFactory;
		try
		{
			newLoggerFactory = CreateFileLoggerFactory(resolvedFolder, logOptions, sentryRateLimit);
		}
		catch
		{
			sentryRateLimit?.Dispose();
			throw;
		}

		// The field is only ever overwritten, never cleared, during a swap, so unlocked readers in
		// CreateLoggerCore always see a usable factory.
		var previousLoggerFactory = _loggerFactory;
		var previousSentryRateLimit = _sentryRateLimit;

		previousSentryRateLimit?.Dispose();

		_loggerFactory = newLoggerFactory;
		_sentryRateLimit = sentryRateLimit;

		// Disposed only after the swap; loggers handed out earlier keep wrapping loggers of this
		// disposed factory.
		previousLoggerFactory?.Dispose();

		ReplaceObserver(logOptions.Observer);

		var vendor = VendorIdentity.Resolve(logOptions.Vendor);
		// Goes through the new factory, because EnsureConfigured sees the field already set.
		CreateLoggerCore("LogManager").Info($"Vendor: {vendor}");
	}

	private static void ReleaseCore()
	{
		_sentryRateLimit?.Dispose();
		_sentryRateLimit = null;

		_loggerFactory?.Dispose();
		_loggerFactory = null;

		// After release the next logger request installs the console-only fallback.
		ReplaceObserver(null);
	}

	/// <summary>
	/// Swaps the observer, disposing the outgoing provider only when a different provider
	/// is being installed, so repeated registration of the same provider does not dispose it.
	/// </summary>
	private static void ReplaceObserver(ILoggerProvider? observer)
	{
		// Re-registering the same provider instance must not dispose the one still in use.
		if (!ReferenceEquals(_observer, observer))
		{
			_observer?.Dispose();
		}

		_observer = observer;
	}

	private static ILogger CreateLoggerCore(string loggerName)
	{
		EnsureConfigured();
		// Every call wraps a fresh Logger; the wrapper holds no state beyond the inner logger.
		return new Logger(_loggerFactory.CreateLogger(loggerName));
	}

	/// <summary>
	/// Builds the file-backed factory: file sink, Sentry transport,
	/// and the optional <see cref="LogOptions.Observer"/> provider alongside.
	/// </summary>
	private static ILoggerFactory CreateFileLoggerFactory(string logFolder, LogOptions logOptions, SentryRateLimit? sentryRateLimit)
	{
		return LoggerFactory.Create(builder =>
		{
			// dispose: true gives the Serilog logger to the provider, so disposing the factory
			// also closes the file sinks.
			builder.AddSerilog(SerilogConfigurator.BuildFileLogger(logFolder, logOptions.EnableTracing), dispose: true);

			if (sentryRateLimit != null)
			{
				builder.AddSentry(options => new SentryConfiguration().Apply(options, logOptions.ExceptionFilter,
					sentryRateLimit.Throttle, logOptions.Vendor, logOptions.ManagedInstall));
			}

			if (logOptions.EnableDiagnosticLogging)
			{
				builder.AddDiagnostics();
			}

			if (logOptions.Observer != null)
			{
				builder.AddProvider(logOptions.Observer);
			}
		});
	}

	/// <summary>
	/// Fallback factory created lazily when no explicit <see cref="Configure"/> call has
	/// been made: console sink only.
	/// </summary>
	private static ILoggerFactory CreateConsoleLoggerFactory()
	{
		return LoggerFactory.Create(builder =>
		{
			builder.AddSerilog(SerilogConfigurator.BuildConsoleLogger(), dispose: true);
		});
	}

	/// <summary>
	/// Safety net for callers that log before <see cref="Configure"/>: installs the
	/// console-only fallback logger factory.
	/// </summary>
	[MemberNotNull(nameof(_loggerFactory))]
	private static void EnsureConfigured()
	{
		// Unlocked fast path; the common case after the first call takes no lock.
		if (_loggerFactory != null)
		{
			return;
		}

		lock (ConfigureLock)
		{
			//the check has to be repeated inside the lock
			_loggerFactory ??= CreateConsoleLoggerFactory();
		}
	}
}
