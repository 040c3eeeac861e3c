using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Events;
using IxraRia.Application.Initialization;
using IxraRia.Application.Interfaces;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;

namespace IxraRia.Application;

/// <summary>
/// Coordinates the shutdown process by listening to shutdown events and stopping services gracefully.
/// Handles the proper shutdown sequence: flush file tracker data, stop services, then notify completion.
/// </summary>
internal sealed class ApplicationShutdownCoordinator : IShutdownProgress, IGracefulShutdown, IDisposable
{
    private static readonly TimeSpan DisposeStopTimeout = TimeSpan.FromSeconds(10);

    private readonly object _shutdownLock = new object();
    private readonly CancellationTokenSource _stagesCancellation = new();
    private readonly IEventBus _eventBus;
    private readonly IAppStateController _appStateController;
    private readonly IStartedServices _startedServices;
    private readonly ILogger _logger = LogManager.GetLogger();
    private Task? _shutdownStages;

    // ShutdownStartedEvent may arrive more than once; the completion event is published only
    // for the first one.
    private int _quitChainStarted;
    private int _isDisposed;

    public ApplicationShutdownCoordinator(
        IEventBus eventBus,
        IAppStateController appStateController,
        IStartedServices startedServices)
    {
        _eventBus = eventBus;
        _appStateController = appStateController;
        _startedServices = startedServices;

        _eventBus.Subscribe<ShutdownStartedEvent>(OnShutdownStarted);
    }

    public event Action<ApplicationShutdownState>? ShutdownProgress;

    /// <summary>
    /// Enters the shutdown chain, or joins the one already under way, and waits for it.
    /// </summary>
    public Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        // Cancelling the caller's token also cancels the running stages.
        cancellationToken.Register(state => ((CancellationTokenSource)state!).Cancel(), _stagesCancellation);

        var entry = EnterShutdown();
        // WaitAsync ends the caller's wait on cancellation even if a stage ignores the token.
        return entry.WaitAsync(cancellationToken);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) == 1)
        {
            return;
        }

        // Only a shutdown that never went through the async path still needs its bounded
        // stop here.
        lock (_shutdownLock)
        {
            // A shutdown already entered owns the stop, and Dispose does not wait for it.
            if (_shutdownStages != null)
            {
                return;
            }
        }

        ExceptionSafeStop();
    }

    private void OnShutdownStarted(ShutdownStartedEvent message)
    {
        // Exchange returns the previous value, so only the first event gets past this check.
        if (Interlocked.Exchange(ref _quitChainStarted, 1) == 1)
        {
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        var entry = EnterShutdown();
        // Not awaited; CompleteQuitChainAsync catches every exception itself.
        _ = CompleteQuitChainAsync(entry, stopwatch);
    }

    // Starts the shutdown stages once and returns the task that completes when they have
    // finished; later calls return the same task. The stages wait until the state switch
    // and the start notification below have been made.
    private Task EnterShutdown()
    {
        TaskCompletionSource entered;
        Task entry;
        // The task is stored under the lock so concurrent callers share one run. The log, state
        // switch and Start notification after the lock run only for the caller that created it.
        lock (_shutdownLock)
        {
            if (_shutdownStages != null)
            {
                return _shutdownStages;
            }

            // Continuations run asynchronously so SetResult below does not run the stages inline
            // on this thread, and EnterShutdown returns before they finish.
            entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            entry = RunStagesOnceEnteredAsync(entered.Task, _stagesCancellation.Token);
            _shutdownStages = entry;
        }

        try
        {
            _logger.Info("Shutdown started");
            _appStateController.SwitchToShuttingDown();
            ShutdownProgress?.Invoke(ApplicationShutdownState.Start);
        }
        finally
        {
            // In a finally block so the stages always start, even if the state switch or a
            // ShutdownProgress handler throws; otherwise the entry task would never complete and
            // every waiter would hang.
            entered.SetResult();
        }

        return entry;
    }

    private async Task RunStagesOnceEnteredAsync(Task entered, CancellationToken cancellationToken)
    {
        await entered.ConfigureAwait(false);
        await RunShutdownStagesAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task CompleteQuitChainAsync(Task stages, Stopwatch stopwatch)
    {
        try
        {
            await stages.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stagesCancellation.IsCancellationRequested)
        {
            var elapsedMs = stopwatch.ElapsedMilliseconds;
            _logger.Warn("Graceful shutdown stopped by the session end's deadline", () => new { elapsedMs });
        }
        catch (Exception ex)
        {
            var elapsedMs = stopwatch.ElapsedMilliseconds;
            _logger.Error(ex, "Error during graceful shutdown", () => new { elapsedMs });
        }

        // Published after success, cancellation or failure alike, so listeners are never left
        // waiting.
        _eventBus.Publish(new ShutdownCompletedEvent());
    }

    // Asks subscribers for their pending flush tasks, waits for them, then stops the
    // started services.
    private async Task RunShutdownStagesAsync(CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var flushEvent = new ShutdownFlushRequestedEvent();
        // Published synchronously so every subscriber has added its flush task before the count is
        // read.
        _eventBus.PublishSync(flushEvent);

        ShutdownProgress?.Invoke(ApplicationShutdownState.SavingData);
        var flushTaskCount = flushEvent.FlushTasks.Count;
        var elapsedMs = stopwatch.ElapsedMilliseconds;
        _logger.Info("Shutdown stage: saving data", () => new { flushTaskCount, elapsedMs });
        if (flushTaskCount > 0)
        {
            // Cancellation stops only the wait; the flush tasks themselves keep running.
            await Task.WhenAll(flushEvent.FlushTasks).WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        ShutdownProgress?.Invoke(ApplicationShutdownState.StoppingServices);
        elapsedMs = stopwatch.ElapsedMilliseconds;
        _logger.Info("Shutdown stage: stopping services", () => new { elapsedMs });
        await _startedServices.StopAsync(cancellationToken).ConfigureAwait(false);

        ShutdownProgress?.Invoke(ApplicationShutdownState.Finished);
        elapsedMs = stopwatch.ElapsedMilliseconds;
        _logger.Info("Shutdown stage: finished", () => new { elapsedMs });
    }

    // Bounded synchronous stop of the started services, used when Dispose runs without a
    // prior shutdown.
    private void ExceptionSafeStop()
    {
        using var safeStopWindow = new CancellationTokenSource(DisposeStopTimeout);
        try
        {
            var stopTask = _startedServices.StopAsync(safeStopWindow.Token);
            // Bounded by the timeout as well as the token, in case StopAsync does not observe the
            // token.
            if (!stopTask.Wait(DisposeStopTimeout))
            {
                _logger.Error(new Exception($"Failed to stop the started services for {DisposeStopTimeout}. "));
            }
        }
        catch (OperationCanceledException ex)
        {
            _logger.Error(ex, $"Failed to stop the started services for {DisposeStopTimeout}. ");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to stop the started services.");
        }
    }
}
