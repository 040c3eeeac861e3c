namespace IxraRia.Drive.Application.Services.Sync.Income;

/// <summary>
/// Global, adaptive backoff gate for all remote sync access to the cloud API.
///
/// <para>
/// <list type="bullet">
/// <item>First rate-limit response → pause for InitialPause (1 minute).</item>
/// <item>Further responses WHILE paused → no-op; the current pause is not extended.</item>
/// <item>Further responses AFTER a pause has run out → the pause doubles each time:
///       InitialPause → 2× InitialPause → 4× InitialPause → … → ≤ MaximumPause (16 min).</item>
/// <item>A server Retry-After longer than the computed pause is used instead, capped at MaximumPause.</item>
/// <item>Up to MaximumJitter of random jitter is added to every pause.</item>
/// <item>On <see cref="Reset"/> → the doubling starts over and any current pause ends.</item>
/// </list>
/// </para>
/// </summary>
public sealed class RateLimitBackoff : IRateLimitBackoff
{
    internal static readonly TimeSpan InitialPause = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan MaximumPause = TimeSpan.FromMinutes(16);
    internal static readonly TimeSpan MaximumJitter = TimeSpan.FromSeconds(1);
    /// <summary>
    /// log2(16 min / 1 min) = 4, so four doublings reach MaximumPause.
    /// </summary>
    private static readonly int MaximumDoublings =
        (int)Math.Ceiling(Math.Log2(MaximumPause / InitialPause));

    private readonly TimeProvider _timeProvider;
    private readonly object _lock;

    // Monotonic-timestamp state (all accesses under _lock).
    private long _pauseStartedAtTimestamp;   // TimeProvider timestamp of when current pause started
    private TimeSpan _pause;                  // full length of the current pause, see RemainingPauseUnlocked
    private int _refusalsSinceAccepted;       // for the doubling curve

    public RateLimitBackoff(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
        _lock = new object();
        _pause = TimeSpan.Zero;
    }

    /// <summary>
    /// TimeSpan remaining until the next request may legally be sent.
    /// Monotonic (Stopwatch-backed via TimeProvider.GetTimestamp()).
    /// </summary>
    public TimeSpan RemainingPause
    {
        get
        {
            lock (_lock) return RemainingPauseUnlocked();
        }
    }

    /// <summary>
    /// Returns the newly started pause, or null when a pause is already running and nothing
    /// changed.
    /// </summary>
    public TimeSpan? Observe(TimeSpan? retryAfter)
    {
        lock (_lock)
        {
            // Fast-path: already paused → do not extend window.
            if (RemainingPauseUnlocked() > TimeSpan.Zero)
                return null;

            // With THE LOCK HELD, atomically start next pause window.
            // Compute new window duration:
            if (_refusalsSinceAccepted <= MaximumDoublings)
                _refusalsSinceAccepted++;
            // The counter stops at MaximumDoublings + 1 (5), so the candidate tops out at 1 min ×
            // 2^4 = 16 min instead of growing without bound.
            var candidate = InitialPause * Math.Pow(2d, _refusalsSinceAccepted - 1);
            var pause = candidate > MaximumPause ? MaximumPause : candidate;
            // Retry-After can only lengthen the pause, never shorten it below the doubling curve.
            if (retryAfter is { } serverRequested && serverRequested > pause)
                pause = serverRequested > MaximumPause ? MaximumPause : serverRequested;
            // Jitter is added after capping, so a pause can run up to one second past
            // MaximumPause.
            pause += MaximumJitter * Random.Shared.NextDouble();

            _pause = pause;
            // A TimeProvider timestamp rather than wall-clock time, so clock adjustments do not
            // shorten or stretch the pause.
            _pauseStartedAtTimestamp = _timeProvider.GetTimestamp();
            return pause;
        }
    }

    public void Reset()
    {
        // Full reset after accepted request.
        lock (_lock)
        {
            _refusalsSinceAccepted = 0;
            // A zero pause ends the current window at once, because RemainingPauseUnlocked returns
            // zero without reading the clock.
            _pause = TimeSpan.Zero;
        }
    }

    private TimeSpan RemainingPauseUnlocked()
    {
        if (_pause == TimeSpan.Zero)
            return TimeSpan.Zero;
        var elapsed = _timeProvider.GetElapsedTime(_pauseStartedAtTimestamp);
        var remaining = _pause - elapsed;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}
