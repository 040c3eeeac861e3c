namespace IxraRia.Common.Logging;

/// <summary>
///     How many error events are let through to Sentry, see <see cref="SentryEventThrottle" />. An event is dropped
///     when another one with the same key has already been let through <see cref="SameErrorPerHour" /> times within
///     the last hour or <see cref="SameErrorPerDay" /> times today, or <see cref="TotalPerDay" /> or more errors of all
///     kinds have been let through today.
/// </summary>
public sealed record SentryLimits( int SameErrorPerHour, int SameErrorPerDay, int TotalPerDay )
{
    /// <summary>
    ///     Until the remote configuration has been downloaded at least once.
    /// </summary>
    public static SentryLimits Default { get; } = new( 5, 101, 1001 );
}
