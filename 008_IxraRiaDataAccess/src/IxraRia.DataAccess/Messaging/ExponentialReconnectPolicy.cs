/*
 * Reconnect policy that allows a bounded or unlimited number of attempts, numbered from one. The
 * wait is the base delay doubled for each attempt and capped at a maximum. The constructor
 * validates all three settings.
 */
namespace IxraRia.DataAccess.Messaging;

public class ExponentialReconnectPolicy : IReconnectPolicy
{
    readonly int? _maxRetryCount;
    readonly TimeSpan _baseDelay;
    readonly TimeSpan _maxBackoffDelay;

    public ExponentialReconnectPolicy(int? maxRetryCount, TimeSpan baseDelay, TimeSpan maxBackoffDelay)
    {
        // Null means unlimited retries; zero or negative counts are rejected.
        if (maxRetryCount.HasValue && maxRetryCount.Value < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxRetryCount), "Must be null or greater than zero");
        }

        if (baseDelay.TotalSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(baseDelay), "Must be greater than zero seconds");
        }

        // Equal values are rejected as well, so the cap is always strictly above the first delay.
        if (maxBackoffDelay <= baseDelay)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBackoffDelay), "Must be greater than baseDelay");
        }

        _maxRetryCount = maxRetryCount;
        _baseDelay = baseDelay;
        _maxBackoffDelay = maxBackoffDelay;
        Description = $"RetryCount: {(_maxRetryCount == null ? "unlimited" : _maxRetryCount)}, BaseDelay: '{_baseDelay}', MaxBackoffDelay: '{_maxBackoffDelay}'.";
    }

    public string Description { get; }

    public bool ShouldRetry(int attempt)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(attempt);

        // Example: with a maximum of 3, attempts 1 to 3 retry and attempt 4 stops.
        return _maxRetryCount == null || attempt <= _maxRetryCount.Value;
    }

    public TimeSpan GetRetryDelay(int attempt)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(attempt);

        // Attempt 1 waits the base delay. With a 1s base and a 30s cap, the waits are 1, 2, 4, 8
        // and 16 seconds, then 30 from attempt 6, where 32 is capped.
        var delaySeconds = _baseDelay.TotalSeconds * Math.Pow(2, attempt - 1);

        // Very large attempts push the double to infinity or beyond TimeSpan's range, where
        // FromSeconds would throw, so they get the cap instead.
        if (double.IsPositiveInfinity(delaySeconds) || delaySeconds >= TimeSpan.MaxValue.TotalSeconds)
        {
            return _maxBackoffDelay;
        }

        var exponential = TimeSpan.FromSeconds(delaySeconds);
        return exponential > _maxBackoffDelay ? _maxBackoffDelay : exponential;
    }

    public override string ToString() => Description;
}
