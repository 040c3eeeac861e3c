using System;

namespace IxraRia.Common.Logging;

/// <summary>
///     Knobs of <see cref="SentryEventThrottle" /> that don't change the policy enough to be configurable.
///     <para>
///         That the count of an error is not kept when the error stops repeating, and the total for all errors restarts
///         every day (UTC), are intentional: Sentry only gets a bounded number of samples of every kind of error, for as
///         long as it keeps occurring.
///     </para>
/// </summary>
internal sealed class SentryThrottleOptions
{
    /// <summary>
    ///     How far back the sends of the same error are counted against <see cref="SentryLimits.SameErrorPerHour" />.
    /// </summary>
    public TimeSpan PerErrorWindow { get; init; } = TimeSpan.FromHours( 1 );

    /// <summary>
    ///     The pause after each write of the counts, changes within it are kept in memory until the next write.
    /// </summary>
    public TimeSpan MinWriteInterval { get; init; } = TimeSpan.FromSeconds( 1 );

    /// <summary>
    /// Caps the pause between write attempts while writes keep failing. It is also passed as the
    /// cap to the retry policy.
    /// </summary>
    public TimeSpan MaxWriteRetryPause { get; init; } = TimeSpan.FromMinutes( 1 );
}
