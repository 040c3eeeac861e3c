namespace IxraRia.Common.Threading;

/// <summary>
/// A cancellation source that can be reset from any thread: each reset cancels the token handed out before
/// and hands out a fresh one, so only the latest run of a repeated operation stays alive.
/// </summary>
public sealed class ConcurrentCancellationTokenSource : IDisposable
{
    private readonly object _lock = new();
    private CancellationTokenSource _source = new();
    private bool _disposed;

    /// <summary>
    /// Cancels the current token and returns a new one.
    /// </summary>
    public CancellationToken Reset()
    {
        var previous = Swap(out var token);
        previous?.Cancel();
        previous?.Dispose();
        return token;
    }

    /// <summary>
    /// Cancels the current token (running its callbacks asynchronously) and returns a new one.
    /// </summary>
    public async Task<CancellationToken> ResetAsync()
    {
        var previous = Swap(out var token);
        if (previous is not null)
        {
            await previous.CancelAsync().ConfigureAwait(false);
            previous.Dispose();
        }

        return token;
    }

    /// <summary>
    /// Cancels the current token.
    /// </summary>
    public void Cancel()
    {
        lock (_lock)
        {
            if (!_disposed)
            {
                _source.Cancel();
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _source.Cancel();
            _source.Dispose();
        }
    }

    private CancellationTokenSource? Swap(out CancellationToken token)
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var previous = _source;
            _source = new CancellationTokenSource();
            token = _source.Token;
            return previous;
        }
    }
}
