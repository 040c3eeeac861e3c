using System.Diagnostics.CodeAnalysis;

namespace IxraRia.Drive.Application.Services.Sync.Income;

/// <summary>
/// Counts in-flight sync passes and lets the owning coordinator close the gate once before disposal.
/// </summary>
internal sealed class SyncPassGate : IDisposable
{
    private readonly object _closeLock = new();
    private readonly CancellationTokenSource _close = new();
    private readonly CancellationToken _closeToken;
    /// <summary>
    /// Asynchronous continuations stop the last pass's Dispose from running the closer's await
    /// continuation inline.
    /// </summary>
    private readonly TaskCompletionSource _empty = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The gate's own share keeps the count above zero until CloseAsync releases it, so _empty
    /// cannot complete early.
    /// </summary>
    private int _count = 1;
    private int _ownShare = 1;
    private Task? _closed;

    public SyncPassGate()
    {
        _closeToken = _close.Token;
    }

    /// <summary>
    /// The gate's own share is excluded; it is 0 once closing starts.
    /// </summary>
    public int InFlight => Math.Max(0, Volatile.Read(in _count) - Volatile.Read(in _ownShare));

    /// <summary>
    /// Reserves a sync-pass slot when sync is still open. The caller owns the returned pass
    /// and must dispose it; the slot is released exactly once across normal completion,
    /// cancellation, faults and a close that races the hand-off.
    /// </summary>
    public bool TryEnter([NotNullWhen(true)] out SyncPass? pass)
    {
        // Incrementing before the check means a close that lands after the check still waits for
        // this pass; a refused entry undoes its increment.
        Interlocked.Increment(ref _count);
        if (_closeToken.IsCancellationRequested)
        {
            Leave();
            pass = null;
            return false;
        }

        pass = new SyncPass(this, _closeToken);
        return true;
    }

    public Task CloseAsync()
    {
        lock (_closeLock)
            return _closed ??= CloseOnceAsync();
    }

    public void Dispose()
    {
        lock (_closeLock)
            if (_closed is { IsCompleted: false }) return;

        _close.Dispose();
    }

    private async Task CloseOnceAsync()
    {
        // Publish cancellation before the caller's own share is released, then wait for both
        // the cancellation callbacks and the last pass to leave.
        var callbacksRun = _close.CancelAsync();

        // CloseAsync's cached task makes this run once, so the own share is released exactly once.
        Interlocked.Exchange(ref _ownShare, 0);
        Leave();

        await Task.WhenAll(callbacksRun, _empty.Task).ConfigureAwait(false);
    }

    private void Leave()
    {
        if (Interlocked.Decrement(ref _count) == 0)
            _empty.TrySetResult();
    }

    public sealed class SyncPass : IDisposable
    {
        private readonly SyncPassGate _gate;
        private int _left;

        internal SyncPass(SyncPassGate gate, CancellationToken token)
        {
            _gate = gate;
            Token = token;
        }

        public CancellationToken Token { get; }

        public void Dispose()
        {
            // Exchange makes repeated Dispose calls release the slot only once.
            if (Interlocked.Exchange(ref _left, 1) == 0)
                _gate.Leave();
        }
    }
}
