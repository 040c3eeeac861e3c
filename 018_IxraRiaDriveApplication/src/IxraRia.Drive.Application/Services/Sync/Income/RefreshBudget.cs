namespace IxraRia.Drive.Application.Services.Sync.Income;

/// <summary>
/// A token pacer for refreshes: it refills at the configured number of refreshes per minute and
/// lets a burst through up to that same amount. A rate of zero or less disables pacing.
/// </summary>
internal sealed class RefreshBudget
{
    private readonly int _refreshesPerMinute;
    private readonly TimeProvider _timeProvider;
    private readonly object _lock;
    private readonly double _capacity;
    private readonly double _refreshesPerSecond;
    private double _tokens;
    private long _refilledAtTimestamp;

    public RefreshBudget(int refreshesPerMinute, TimeProvider timeProvider)
    {
        _refreshesPerMinute = refreshesPerMinute;
        _timeProvider = timeProvider;
        _lock = new object();
        _capacity = _refreshesPerMinute;
        _refreshesPerSecond = _refreshesPerMinute / 60d;
        // Starts full, so a burst of up to the per-minute rate passes immediately.
        _tokens = _refreshesPerMinute;
        _refilledAtTimestamp = _timeProvider.GetTimestamp();
    }

    /// <summary>
    /// Takes a token and returns <see cref="TimeSpan.Zero"/> when one is available. Otherwise no
    /// token is taken and the time until the refill makes one available is returned.
    /// </summary>
    public TimeSpan TakeOrWait()
    {
        // The rate is fixed at construction, so this check needs no lock.
        if (_refreshesPerMinute <= 0) return TimeSpan.Zero;

        lock (_lock)
        {
            var now = _timeProvider.GetTimestamp();
            var elapsed = _timeProvider.GetElapsedTime(_refilledAtTimestamp, now);
            // The timestamp advances on every call, even when no token is granted, so the same
            // elapsed time is never credited twice.
            _refilledAtTimestamp = now;
            _tokens = Math.Min(_capacity, _tokens + elapsed.TotalSeconds * _refreshesPerSecond);

            if (_tokens >= 1)
            {
                _tokens--;
                return TimeSpan.Zero;
            }

            // At 30 per minute (0.5 per second) with 0.25 tokens left, the wait is 0.75 / 0.5 =
            // 1.5 s.
            return TimeSpan.FromSeconds((1 - _tokens) / _refreshesPerSecond);
        }
    }
}
