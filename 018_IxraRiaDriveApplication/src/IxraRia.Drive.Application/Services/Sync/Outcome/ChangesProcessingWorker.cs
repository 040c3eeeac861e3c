using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Income;
using IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;
using IxraRia.Drive.Application.Services.Sync.Outcome.PushHandlers;

namespace IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// Pushes the changes the outcome worker hands over: the <see cref="ChangeCoordinator"/> says which change may go
/// next, the <see cref="ComposedPushHandler"/> pushes it, and a failure is answered as the
/// <see cref="IErrorProcessor"/> decides — repeated, replaced, removed or completed.
/// </summary>
public sealed class ChangesProcessingWorker : SyncWorkerBase, IChangesProcessingWorker, IDisposable
{
    /// <summary>Changes that fail in a row before only one new change at a time is let through.</summary>
    private const int FailedChangesBeforeHold = 5;

    /// <summary>Changes pushed at the same time.</summary>
    private const int ParallelPushes = 4;

    /// <summary>How long a change waiting for a prerequisite waits before it is tried again.</summary>
    private static readonly TimeSpan DeferDelay = TimeSpan.FromSeconds(1);

    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly IPushHandler _pushHandler;
    private readonly IErrorProcessor _errorProcessor;
    private readonly ChangeCoordinator _coordinator = new(FailedChangesBeforeHold);
    private readonly SemaphoreSlim _pushSlots = new(ParallelPushes);
    private readonly CancellationTokenSource _stopping = new();
    private readonly object _loopLock = new();
    private Task? _loop;

    public ChangesProcessingWorker(ComposedPushHandler pushHandler, IErrorProcessor errorProcessor)
    {
        _pushHandler = pushHandler;
        _errorProcessor = errorProcessor;
    }

    public event EventHandler<ChangeSyncedEventArgs>? Synced;

    public event EventHandler<ChangeErrorEventArgs>? Error;

    public void EnqueueChanges(IReadOnlyCollection<LocalChange> changes)
    {
        foreach (var change in changes)
        {
            _coordinator.Add(change);
        }

        lock (_loopLock)
        {
            _loop ??= Task.Run(() => RunAsync(_stopping.Token));
        }
    }

    public new Task WaitForSyncOperationsToCompleteAsync(CancellationToken cancellationToken = default) =>
        base.WaitForSyncOperationsToCompleteAsync(cancellationToken);

    public void Dispose()
    {
        _stopping.Cancel();
        _coordinator.Dispose();
    }

    private async Task RunAsync(CancellationToken stopping)
    {
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                var entry = await _coordinator.TakeAsync(stopping).ConfigureAwait(false);
                entry.SyncJob ??= AcquireSyncJob();

                await _pushSlots.WaitAsync(stopping).ConfigureAwait(false);
                _ = Task.Run(() => PushAsync(entry, stopping), CancellationToken.None);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException && stopping.IsCancellationRequested)
        {
            _logger.Trace("Changes processing stopped.");
        }
        catch (Exception e)
        {
            _logger.Error(e, "Changes processing failed.");
        }
    }

    private async Task PushAsync(ChangeCoordinator.CoordinatedChange entry, CancellationToken stopping)
    {
        var change = entry.PendingRepeat?.Change ?? entry.Change;
        try
        {
            var result = await _pushHandler.Process(change, stopping).ConfigureAwait(false);
            Complete(entry, ChangeProcessingResult.Success(change, result, entry.PendingRepeat?.Attempt));
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            _logger.Trace("Push stopped.", change.Type, change.NodePath);
            Finish(entry);
        }
        catch (Exception exception)
        {
            await AnswerFailureAsync(entry, change, exception, stopping).ConfigureAwait(false);
        }
        finally
        {
            _pushSlots.Release();
        }
    }

    private async Task AnswerFailureAsync(ChangeCoordinator.CoordinatedChange entry, LocalChange change,
        Exception exception, CancellationToken stopping)
    {
        _logger.Warn(exception, "Push failed.", change.Type, change.NodePath, change.LocalId);

        ErrorSolution solution;
        try
        {
            solution = await _errorProcessor.Process(new ErrorData { Change = change, Exception = exception })
                .ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to decide how to answer a failed push.", change.Type, change.NodePath);
            solution = new ErrorSolution
            {
                ErrorType = ErrorType.NotIdentified,
                Data = new ErrorData { Change = change, Exception = exception },
                Action = SolveErrorAction.CompleteWithError,
            };
        }

        switch (solution.Action)
        {
            case SolveErrorAction.Repeat:
                var repeat = entry.PendingRepeat ??= new PendingRepeat(change);
                repeat.Attempt++;
                repeat.Policy = solution.RepeatPolicy;
                repeat.LastError = solution.Data;
                repeat.LastErrorType = solution.ErrorType;
                var decision = solution.RepeatPolicy.Evaluate(repeat.Attempt);
                if (!decision.NeedRepeat)
                {
                    _coordinator.CountFailedChange();
                    Complete(entry, ChangeProcessingResult.Fail(change, CompleteWithError(solution), repeat.Attempt));
                    return;
                }

                repeat.Delay = decision.Delay ?? TimeSpan.Zero;
                _logger.Info("Push repeated later.", change.Type, change.NodePath, repeat.Attempt, repeat.Delay);
                await ReturnLaterAsync(entry, repeat.Delay, stopping).ConfigureAwait(false);
                return;

            case SolveErrorAction.ReplaceChange when solution.ChangeToReplace is { } replacement:
                _logger.Info("Push replaced by another change.", change.Type, change.NodePath, replacement.Name);
                entry.PendingRepeat = new PendingRepeat(replacement) { Attempt = entry.PendingRepeat?.Attempt ?? 0 };
                _coordinator.Return(entry);
                return;

            case SolveErrorAction.Defer:
                await ReturnLaterAsync(entry, DeferDelay, stopping).ConfigureAwait(false);
                return;

            case SolveErrorAction.RemoveChange:
                Complete(entry, ChangeProcessingResult.Success(change, PushResult.CreateOutdated()));
                return;

            case SolveErrorAction.CompleteWithResult when solution.ResultToComplete is { } result:
                Complete(entry, ChangeProcessingResult.Success(change, result));
                return;

            default:
                _coordinator.CountFailedChange();
                Complete(entry, ChangeProcessingResult.Fail(change, solution, entry.PendingRepeat?.Attempt));
                return;
        }
    }

    private static ErrorSolution CompleteWithError(ErrorSolution solution)
    {
        solution.Action = SolveErrorAction.CompleteWithError;
        return solution;
    }

    private async Task ReturnLaterAsync(ChangeCoordinator.CoordinatedChange entry, TimeSpan delay,
        CancellationToken stopping)
    {
        try
        {
            await Task.Delay(delay, stopping).ConfigureAwait(false);
            _coordinator.Return(entry);
        }
        catch (OperationCanceledException)
        {
            Finish(entry);
        }
    }

    private void Complete(ChangeCoordinator.CoordinatedChange entry, ChangeProcessingResult result)
    {
        _coordinator.Complete(entry);
        if (result.IsSuccess)
            _coordinator.ReleaseNewChanges();

        try
        {
            if (result.IsSuccess)
                Synced?.Invoke(this, new ChangeSyncedEventArgs(entry.Change, result.LocalChange, result.PushResult!));
            else
                Error?.Invoke(this, new ChangeErrorEventArgs(entry.Change, result.ErrorSolution!));
        }
        catch (Exception e)
        {
            _logger.Error(e, "A push answer could not be handled.", entry.Change.Type, entry.Change.NodePath);
        }
        finally
        {
            Finish(entry);
        }
    }

    private static void Finish(ChangeCoordinator.CoordinatedChange entry)
    {
        entry.SyncJob?.Dispose();
        entry.SyncJob = null;
    }
}
