using System.Collections.Concurrent;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// Batches local changes, hands them to the downstream worker, and reports IsSyncing until both the
/// batching loop has stopped and every handed-off change got a Synced or Error event.
/// </summary>
public sealed class OutcomeSyncWorker : IOutcomeSyncWorker
{
	private static readonly TimeSpan DefaultBufferFillingTimeout = TimeSpan.FromSeconds(5);
	private static readonly TimeSpan DefaultStopProcessingTaskTimeout = TimeSpan.FromSeconds(30);

	private readonly ILogger _logger = LogManager.GetLogger();
	private readonly IChangesProcessingWorker _changesProcessingWorker;
	private readonly ProcessLocalChangesTask _processingChangesTask;
	private readonly TimeSpan _stopProcessingTaskTimeout;

	// Guards the computation and event-raising of IsSyncingChanged.
	private readonly object _isSyncingChangedLock = new();
	private bool _lastReportedIsSyncing;

	// Ids of changes that have been handed off to the downstream pipeline and not yet reported
	// as terminal. Used to maintain IsSyncing until every hand-off is resolved.
	private readonly ConcurrentDictionary<Guid, byte> _enqueuedWorkerChanges = [];

	public OutcomeSyncWorker(IChangesProcessingWorker changesProcessingWorker)
		: this(changesProcessingWorker, DefaultBufferFillingTimeout, DefaultStopProcessingTaskTimeout)
	{
	}

	public OutcomeSyncWorker(IChangesProcessingWorker changesProcessingWorker, TimeSpan bufferFillingTimeout, TimeSpan stopProcessingTaskTimeout)
	{
		_changesProcessingWorker = changesProcessingWorker;
		_changesProcessingWorker.Synced += OnWorkerChangeSynced;
		_changesProcessingWorker.Error += OnWorkerChangeSyncError;

		_processingChangesTask = new ProcessLocalChangesTask("Changes", bufferFillingTimeout, HandChangesToDownstream);
		_stopProcessingTaskTimeout = stopProcessingTaskTimeout;
	}

	public event EventHandler? IsSyncingChanged;

	public event EventHandler<LocalChangeSyncCompletedEventArgs>? LocalChangeSyncCompleted;

	/// <summary>
	/// True while the loop runs or any handed-off change is still unresolved, so it stays true
	/// after the loop exits.
	/// </summary>
	public bool IsSyncing => _processingChangesTask.IsProcessingRunning || !_enqueuedWorkerChanges.IsEmpty;

	public int QueuedChangesCount => _processingChangesTask.QueuedChanges;

	public void Enqueue(LocalChange localChange)
	{
		_processingChangesTask.Enqueue(localChange);
		_logger.Trace($"Enqueue change. {localChange}.");
	}

	public void StartProcessing()
	{
		_processingChangesTask.StartProcessing();
		// Raised right after starting so subscribers see the switch to syncing without waiting for
		// the loop.
		RaiseIsSyncingChangedIfTransitioned();
		// Fires when the loop ends. It also fires when no loop was ever started; the transition
		// check makes extra calls harmless.
		_ = _processingChangesTask.WaitProcessing(CancellationToken.None).ContinueWith(t => RaiseIsSyncingChangedIfTransitioned(), TaskScheduler.Default);
	}

	public void StopProcessing()
	{
		_processingChangesTask.StopProcessing(_stopProcessingTaskTimeout);
	}

	public async Task PauseAsync(CancellationToken cancellationToken = default)
	{
		// Order matters: stop new hand-offs first, then wait for downstream. The reverse could let
		// a batch arrive after the downstream wait returned.
		await _processingChangesTask.PauseAsync(cancellationToken);
		await _changesProcessingWorker.WaitForSyncOperationsToCompleteAsync(cancellationToken);
	}

	public Task ResumeAsync(CancellationToken cancellationToken = default) =>
		_processingChangesTask.ResumeAsync(cancellationToken);


	public Task WaitProcessing(CancellationToken cancellationToken) => _processingChangesTask.WaitProcessing(cancellationToken);

	private void HandChangesToDownstream(List<LocalChange> changes)
	{
		foreach (LocalChange change in changes)
		{
			// Ids are registered before EnqueueChanges, so a Synced or Error event raised at once
			// still finds its id and can clear IsSyncing.
			RegisterInFlightChange(change);
		}

		_changesProcessingWorker.EnqueueChanges(changes);
	}

	private void RegisterInFlightChange(LocalChange change)
	{
		// A duplicate keeps a single entry and is only logged.
		if (!_enqueuedWorkerChanges.TryAdd(change.ChangeId, 0))
		{
			_logger.Warn($"Duplicate change Id handed off to downstream: {change.ChangeId} ({change.Type} at '{change.NodePath}'). Same change appeared in two separate batches.");
		}
	}

	private void OnWorkerChangeSynced(object? sender, ChangeSyncedEventArgs args)
	{
		// Removed before the events are raised, so the IsSyncing check below sees this change as
		// resolved.
		if (!_enqueuedWorkerChanges.TryRemove(args.OriginChange.ChangeId, out _))
		{
			_logger.Warn("Unqueued change Synced event received.", args.OriginChange);
		}

		if (args.Result.IsOutdated)
		{
			LocalChangeSyncCompleted?.Invoke(this, LocalChangeSyncCompletedEventArgs.Outdated(args.OriginChange));
		}
		else
		{
			LocalChangeSyncCompleted?.Invoke(this, LocalChangeSyncCompletedEventArgs.Success(args.OriginChange, args.Result, args.ProcessedChange));
		}
		RaiseIsSyncingChangedIfTransitioned();
	}

	private void OnWorkerChangeSyncError(object? sender, ChangeErrorEventArgs args)
	{
		if (!_enqueuedWorkerChanges.TryRemove(args.Change.ChangeId, out _))
		{
			_logger.Warn("Unqueued change Error event received.", args.Change);
		}

		LocalChangeSyncCompleted?.Invoke(this, LocalChangeSyncCompletedEventArgs.SyncError(args.Change, args.ErrorSolution));
		RaiseIsSyncingChangedIfTransitioned();
	}

	/// <summary>
	/// Compare-and-update under the lock, so concurrent callers raise at most once per transition.
	/// The event is invoked outside the lock, so handlers never run while holding it.
	/// </summary>
	private void RaiseIsSyncingChangedIfTransitioned()
	{
		bool transitioned;
		lock (_isSyncingChangedLock)
		{
			bool current = IsSyncing;
			transitioned = current != _lastReportedIsSyncing;
			if (transitioned)
			{
				_lastReportedIsSyncing = current;
			}
		}

		if (transitioned)
		{
			IsSyncingChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// One background loop that takes queued changes in batches and passes each batch to the
	/// process action. A paused gate can hold the loop between batches.
	/// </summary>
	private class ProcessLocalChangesTask
	{
		/// <summary>
		/// How often the processing loop wakes up while paused, so a cancellation request while paused
		/// can be observed without waiting for a Resume.
		/// </summary>
		private const int PauseLockWaitTimeout = 500;

		private readonly ILogger _logger;
		private readonly LocalChangeQueue _localChangesQueue;
		private readonly object _processingLock;
		private readonly object _pauseLock;
		private bool _isProcessingRunning;
		private bool _isPaused;

		/// <summary>
		/// Number of iterations that are currently inside the "send batch to sync" portion of the loop.
		/// These iterations are NOT observed by the pause gate, so PauseAsync must wait for the in-flight ones to
		/// publish their changes to the downstream worker.
		/// </summary>
		private int _activeProcessingCount;
		private TaskCompletionSource<bool>? _drainTcs;

		private string _taskName;
		private Action<List<LocalChange>> _processAction;

		private CancellationTokenSource? _processingCancellationTokenSource;
		private Task? _processingTask;

		public ProcessLocalChangesTask(string taskName, TimeSpan bufferFillingTimeout, Action<List<LocalChange>> processAction)
		{
			_taskName = taskName;
			_processAction = processAction;
			_logger = LogManager.GetLogger();
			_localChangesQueue = new LocalChangeQueue(bufferFillingTimeout);
			_processingLock = new object();
			_pauseLock = new object();
		}

		public bool IsProcessingRunning
		{
			get
			{
				lock (_processingLock)
				{
					return _isProcessingRunning;
				}
			}
		}

		public int QueuedChanges => _localChangesQueue.Count;

		public void StartProcessing()
		{
			lock (_processingLock)
			{
				// An empty queue makes this a no-op, so changes enqueued later need another
				// StartProcessing call.
				if (_localChangesQueue.Count == 0)
				{
					_logger.Trace($"{_taskName} changes processing task: nothing to process. Skipped.");
					return;
				}

				if (_isProcessingRunning)
				{
					_logger.Trace($"{_taskName} changes processing task: already running. Skipped.");
					return;
				}

				// The flag is set under the same lock as the loop's empty-queue exit. A concurrent
				// start therefore either sees the running loop or starts a new one, and no
				// enqueued change is left behind.
				_isProcessingRunning = true;
				_processingCancellationTokenSource = new CancellationTokenSource();
				// The token is captured here because StopProcessing nulls the field while the loop
				// keeps running.
				CancellationToken processingToken = _processingCancellationTokenSource.Token;
				_processingTask = Task.Run(() => ProcessLocalChangesWorker(processingToken), CancellationToken.None);
			}
		}

		public void StopProcessing(TimeSpan stopTimeout)
		{
			if (_processingCancellationTokenSource is null)
			{
				return;
			}

			_processingCancellationTokenSource.Cancel();
			_processingCancellationTokenSource = null;

			Task? processingTask = _processingTask;
			// Blocks the caller for up to stopTimeout. On timeout the loop is only logged, not
			// abandoned.
			if (processingTask is not null && !processingTask.Wait(stopTimeout))
			{
				_logger.Warn($"{_taskName} changes processing task was not stopped for '{stopTimeout}'.");
			}
		}

		public Task WaitProcessing(CancellationToken cancellationToken) =>
			_processingTask?.WaitAsync(cancellationToken) ?? Task.CompletedTask;

		public void Enqueue(LocalChange localChange) => _localChangesQueue.Enqueue(localChange);

		/// <summary>
		/// Stops the processing loop at its next iteration boundary so that no new changes are handed off to the
		/// downstream push pipeline until <see cref="ResumeAsync"/> is called. Returns once the batches already
		/// being dispatched have been handed off.
		/// </summary>
		public async Task PauseAsync(CancellationToken cancellationToken = default)
		{
			Task? drainTask = null;

			lock (_pauseLock)
			{
				_isPaused = true;
				// With no batch in dispatch, the loop will stop at the gate before its next batch,
				// so there is nothing to wait for.
				if (_activeProcessingCount > 0)
				{
					// Concurrent PauseAsync callers share one drain task.
					_drainTcs ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
					drainTask = _drainTcs.Task;
				}
			}

			if (drainTask is not null)
			{
				// Cancelling only abandons this wait. The paused state stays set.
				await drainTask.WaitAsync(cancellationToken);
			}
		}

		public Task ResumeAsync(CancellationToken cancellationToken = default)
		{
			// Any changes buffered in the queue while paused must be released before the loop is woken up.
			_localChangesQueue.ReleaseBuffered();

			lock (_pauseLock)
			{
				_isPaused = false;
				// Completes any pending drain waiters so they don't hang once paused state is
				// cleared.
				_drainTcs?.TrySetResult(true);
				_drainTcs = null;
				Monitor.PulseAll(_pauseLock);
			}

			return Task.CompletedTask;
		}

		private async Task ProcessLocalChangesWorker(CancellationToken cancellationToken)
		{
			try
			{
				_logger.Trace($"{_taskName} changes processing started.");
				int sentToSync = 0;
				while (true)
				{
					cancellationToken.ThrowIfCancellationRequested();

					lock (_processingLock)
					{
						if (_localChangesQueue.Count == 0)
						{
							_isProcessingRunning = false;
							_logger.Trace($"{_taskName} changes processing completed.", sentToSync, _localChangesQueue.BufferingStartedAt, _localChangesQueue.BufferingFinishedAt);
							return;
						}
					}

					lock (_pauseLock)
					{
						// Wait with a bounded timeout so a cancellation request while paused is observed promptly
						// rather than only after Resume.
						while (_isPaused && !cancellationToken.IsCancellationRequested)
						{
							Monitor.Wait(_pauseLock, PauseLockWaitTimeout);
						}

						if (cancellationToken.IsCancellationRequested)
						{
							break;
						}

						// Counted under the pause lock after the gate, so PauseAsync either sees
						// this batch and waits for it, or the loop sees the pause and blocks.
						_activeProcessingCount++;
					}

					try
					{
						// Record sentToSync and dispatch the batch to the downstream pipeline inside the drain window,
						// so PauseAsync only signals completion after the batch has been handed off.
						List<LocalChange> changesToProcess = await _localChangesQueue.TakeAll(cancellationToken);
						_processAction(changesToProcess);
						sentToSync += changesToProcess.Count;

						_logger.Trace($"{_taskName} changes processing running.", changesToProcess.Count);
					}
					finally
					{
						lock (_pauseLock)
						{
							_activeProcessingCount--;
							if (_activeProcessingCount == 0)
							{
								// Only the last finishing batch signals. ResumeAsync clears the
								// completion source.
								_drainTcs?.TrySetResult(true);
							}
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
				_logger.Trace($"{_taskName} changes processing cancelled.");
			}
			catch (Exception e)
			{
				// The exception is swallowed and the loop ends. The finally block clears the
				// running flag so StartProcessing can start it again.
				_logger.Error(e, $"{_taskName} changes processing failed.");
			}
			finally
			{
				lock (_processingLock)
				{
					_isProcessingRunning = false;
				}
			}
		}
	}
}
