using System;
using System.IO;

namespace IxraRia.Common.Logging;

/// <summary>
///     Sets up the limiting of the events sent to Sentry; the local counts are saved in the log folder.
/// </summary>
internal sealed class SentryRateLimit : IDisposable
{
    private const string ThrottleStateFileName = "sentry-throttle.data";

    /// <summary>
    /// Kept only to be disposed; null when the built-in limits are used.
    /// </summary>
    private readonly CachedSentryLimits? _cachedLimits;

    private SentryRateLimit( string logFolder, ISentryLimitsSource limits,
        CachedSentryLimits? cachedLimits )
    {
        _cachedLimits = cachedLimits;
        Throttle = new SentryEventThrottle(
            Path.Combine( logFolder, ThrottleStateFileName ),
            new SentryThrottleOptions(),
            limits,
            TimeProvider.System );
    }

    public SentryEventThrottle Throttle { get; }

    /// <summary>
    ///     Returns <see langword="null"/> when Sentry logging is off. Without
    ///     <see cref="LogOptions.RemoteConfigCachePath" /> the built-in limits are used.
    /// </summary>
    public static SentryRateLimit? CreateOrNull( string logFolder, LogOptions logOptions )
    {
        if ( !logOptions.EnableSentryLogging )
        {
            return null;
        }

        if ( logOptions.RemoteConfigCachePath == null )
        {
            return new SentryRateLimit( logFolder, new BuiltInSentryLimits(), null );
        }

        var cachedLimits = new CachedSentryLimits( logOptions.RemoteConfigCachePath, TimeProvider.System );
        // One object is both the limits source and the thing disposed here, so it is passed twice.
        return new SentryRateLimit( logFolder, cachedLimits, cachedLimits );
    }

    public void Dispose()
    {
        Throttle.Dispose();
        _cachedLimits?.Dispose();
    }
}
