namespace IxraRia.Application.Services;

/// <summary>
/// Lets a reindex run at most once per <see cref="ToleranceWindow"/>: a reconnect right after a reindex waits
/// out the rest of the window.
/// </summary>
internal sealed class ReconnectReindexTolerance(TimeProvider timeProvider) : IReconnectReindexTolerance
{
    internal static readonly TimeSpan ToleranceWindow = TimeSpan.FromSeconds(30);

    private long _lastReindexTimestamp = -1;

    public TimeSpan TimeUntilAllowed()
    {
        var last = Interlocked.Read(ref _lastReindexTimestamp);
        if (last < 0)
        {
            return TimeSpan.Zero;
        }

        var remaining = ToleranceWindow - timeProvider.GetElapsedTime(last);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    public async Task WaitUntilAllowedAsync(CancellationToken cancellationToken)
    {
        var remaining = TimeUntilAllowed();
        if (remaining > TimeSpan.Zero)
        {
            await Task.Delay(remaining, timeProvider, cancellationToken).ConfigureAwait(false);
        }
    }

    public void MarkReindexed()
    {
        Interlocked.Exchange(ref _lastReindexTimestamp, timeProvider.GetTimestamp());
    }
}
