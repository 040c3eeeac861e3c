/*
 * Runs only the most recent action passed to Call, once its delay passes with no newer call, using
 * a one-shot timer from the injected TimeProvider that each Call restarts. Fire takes and clears
 * the pending action under the lock and runs it outside the lock, so each queued action runs at
 * most once, whether the timer or Flush triggers it.
 */
using IxraRia.Common.Logging;

namespace IxraRia.Common;

/// <summary>
/// Debouncer using <see cref="TimeProvider"/> to allow simulating time in tests.
/// </summary>
public sealed class Debouncer : IDisposable
{
    private readonly object _lock = new();
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger = LogManager.GetLogger();

    private ITimer? _timer;
    private Action? _pendingAction;

    public Debouncer(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public event Action? Completed;

    public void Call(Action action, TimeSpan delay)
    {
        lock (_lock)
        {
            _pendingAction = action;
            // Restarts an existing timer. On the first call the next line creates one instead,
            // which fires once.
            _timer?.Change(delay, Timeout.InfiniteTimeSpan);
            _timer ??= _timeProvider.CreateTimer(_ => Fire(), null, delay, Timeout.InfiniteTimeSpan);
        }
    }

    public void Flush() => Fire();

    public void Cancel()
    {
        lock (_lock)
        {
            _pendingAction = null;
            _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
            _pendingAction = null;
        }
    }

    private void Fire()
    {
        Action? action;
        lock (_lock)
        {
            action = _pendingAction;
            _pendingAction = null;
            _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        if (action is null)
        {
            return;
        }

        try
        {
            // A throwing action is logged and skips Completed.
            action();
            Completed?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to execute debounced action.");
        }
    }
}
