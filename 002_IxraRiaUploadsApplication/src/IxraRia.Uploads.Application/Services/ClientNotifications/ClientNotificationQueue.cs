using System.Threading.Channels;
using IxraRia.Analytics;
using IxraRia.Application.ApplicationState;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.Models;

namespace IxraRia.Uploads.Application.Services.ClientNotifications;

/// <summary>
/// Announces finished uploads to the client lannetec app as one request per
/// window, so the client case shows one updated document per window instead
/// of a replay of every toast.
/// </summary>
public sealed class ClientNotificationQueue : IClientNotificationQueue, IDisposable
{
	private readonly IUploadHistoryService _history;
	private readonly IAccountClient _accountClient;
	private readonly IClientNotificationQueueStorage _storage;
	private readonly IClientNotificationResultPresenter _presenter;
	private readonly IAppStateProvider _appState;
	private readonly TimeProvider _time;
	private readonly List<ClientNotificationBatch> _batches;
	private readonly CancellationToken _disposeToken;
	private readonly CancellationTokenSource _closingCts;
	private readonly object _lock = new();
	private readonly object _writeLock = new();
	private readonly SemaphoreSlim _processGate = new(1, 1);
	/// <summary>
	/// Capacity one with DropWrite merges wake-ups: while one is pending, further ones are dropped.
	/// This loses nothing because each run rereads every due window.
	/// </summary>
	private readonly Channel<bool> _wakeUps = Channel.CreateBounded<bool>(
		new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
	private readonly CancellationTokenSource _disposeCts = new();
	private ITimer? _timer;
	private bool _started;

	private bool IsDisposed => _disposeToken.IsCancellationRequested;
	private bool IsClosing => _closingCts.IsCancellationRequested;
	private bool IsPaused => _appState.CurrentState.Lifecycle == AppLifecycleState.Paused;

	/// <summary>
	/// How long a window collects document ids before it is sent. Small enough
	/// that the notification still reaches the client about when the files do.
	/// </summary>
	public static readonly TimeSpan Window = TimeSpan.FromSeconds(30);

	/// <summary>
	/// How long the queue waits for announcements to finish on close.
	/// No wait at all happens while nothing is queued.
	/// </summary>
	public static readonly TimeSpan SendAllBeforeClosingTimeout = TimeSpan.FromSeconds(4.5);

	/// <summary>
	/// First wait between retries of a window the api cannot take right now.
	/// </summary>
	private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Longest wait between retries of a window the api cannot take right now.
	/// </summary>
	private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromMinutes(5);

	/// <summary>
	/// Longest wait the api may ask for between retries. A document is not
	/// worth waiting longer for.
	/// </summary>
	private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromDays(1);

	/// <summary>
	/// How many real, counted failures a window gets before the queue gives
	/// up on it.
	/// </summary>
	public const int MaxCountedFailures = 5;

	private readonly ILogger _logger = LogManager.GetLogger();

	public event EventHandler<ClientNotificationQueueChangedEventArgs>? Changed;

	public ClientNotificationQueue(
		IUploadHistoryService history,
		IAccountClient accountClient,
		IClientNotificationQueueStorage storage,
		IClientNotificationResultPresenter presenter,
		IAppStateProvider appState,
		TimeProvider time)
	{
		_history = history;
		_accountClient = accountClient;
		_storage = storage;
		_presenter = presenter;
		_appState = appState;
		_time = time;
		_disposeToken = _disposeCts.Token;
		// Linked to the dispose token, so disposing also counts as closing.
		_closingCts = CancellationTokenSource.CreateLinkedTokenSource(_disposeToken);
		_batches = storage.Load().ToList();
	}

	public void Start()
	{
		if (_started)
			throw new InvalidOperationException("The client notification queue is already started.");
		_started = true;

		_history.JobsRemoved += OnJobsRemoved;
		_appState.StateChanged += OnAppStateChanged;
		// Created disarmed. ScheduleWakeUp arms it.
		_timer = _time.CreateTimer(_ => WakeUp(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

		// A window collected before the last close is announced right away.
		// Its window ended while the app was not running, and waiting the full
		// window again would delay a notification the client already waited for.
		// Windows that were sending get the same right.
		lock (_lock)
		{
			// This also ends collecting for the loaded windows, so ids enqueued in this run open a
			// new window.
			var now = _time.GetUtcNow();
			foreach (var batch in _batches)
				batch.NextAttemptAt = now;
		}

		// Not awaited. RunAsync catches its own failures and ends when closing is cancelled.
		RunAsync(_closingCts.Token);
		// The first run sends the windows loaded from storage.
		WakeUp();
	}

	public void Enqueue(long accountId, long documentId)
	{
		if (!_started)
			throw new InvalidOperationException("The client notification queue is not started.");

		ClientNotificationBatch batch;
		lock (_lock)
		{
			// A document id sits in at most one window. A repeat is ignored without a write or a
			// Changed event.
			if (_batches.Any(queued => queued.DocumentIds.Contains(documentId)))
				return;

			// Each account has at most one collecting window.
			batch = _batches.FirstOrDefault(queued => queued.AccountId == accountId && IsCollecting(queued));
			if (batch is null)
			{
				batch = new ClientNotificationBatch
				{
					Id = Guid.NewGuid(),
					AccountId = accountId,
					OpenedAt = _time.GetUtcNow()
				};
				_batches.Add(batch);
			}
			batch.DocumentIds.Add(documentId);
		}

		try
		{
			Write();
		}
		catch
		{
			// The id is still in memory, but nothing on disk announces it.
			// Taking it back stops it from being announced from a queue the
			// caller already knows failed.
			lock (_lock)
			{
				// The batch may be one just created above. An emptied window is removed so it is
				// never sent empty.
				batch.DocumentIds.Remove(documentId);
				if (batch.DocumentIds.Count == 0)
					_batches.Remove(batch);
			}
			throw;
		}

		lock (_lock)
			ScheduleWakeUp(_time.GetUtcNow());

		RaiseChanged(new[] { documentId });
	}

	public bool IsQueued(long documentId)
	{
		lock (_lock)
			return _batches.Any(batch => batch.DocumentIds.Contains(documentId));
	}

	public async Task SendAllBeforeClosingAsync()
	{
		// Windows already sending must not resend what will be announced below.
		await _closingCts.CancelAsync().ConfigureAwait(false);

		// Bound the wait so the app can exit; whatever is not sent stays
		// queued and goes out on the next run.
		using var deadline = new CancellationTokenSource(SendAllBeforeClosingTimeout, _time);
		using var stop = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token, _disposeToken);
		try
		{
			// WaitAsync returns at the deadline even if a send in progress ignores the token. The
			// background run was cancelled above, so it gives up the gate soon.
			await ProcessAsync(sendAll: true, stop.Token).WaitAsync(stop.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (stop.IsCancellationRequested)
		{
			// After Dispose the queue belongs to a finished login, so a timeout is not worth a
			// warning.
			if (!IsDisposed)
				_logger.Warn("Client notifications were not sent in time; they stay queued", CountQueuedDocuments());
		}
	}

	public void Dispose()
	{
		// Later calls return here once the token is cancelled.
		if (_disposeToken.IsCancellationRequested)
			return;

		_history.JobsRemoved -= OnJobsRemoved;
		_appState.StateChanged -= OnAppStateChanged;

		// No new writes can start, and the lock holder below may be inside
		// SendAsync or OnSendFailed. Taking it waits out the current write,
		// so nothing touches the queue file once login has moved on.
		_disposeCts.Cancel();
		lock (_writeLock) { }

		lock (_lock)
			_timer?.Dispose();
		_disposeCts.Dispose();
	}

	private void WakeUp() => _wakeUps.Writer.TryWrite(true);

	private async Task RunAsync(CancellationToken cancellationToken)
	{
		try
		{
			await foreach (var _ in _wakeUps.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
			{
				try
				{
					await ProcessAsync(sendAll: false, cancellationToken).ConfigureAwait(false);
				}
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					return;
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Failed to process the client notification queue");
				}
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
	}

	private async Task ProcessAsync(bool sendAll, CancellationToken cancellationToken)
	{
		// The background loop and the closing run share this gate, so no window is sent by both at
		// once.
		await _processGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			try
			{
				// A paused app downloads nothing.
				// The pause handler wakes the queue when the app comes back.
				if (!sendAll && (IsClosing || IsPaused))
					return;

				List<ClientNotificationBatch> due;
				lock (_lock)
				{
					// Windows picked up here wait for their retry and do not
					// belong to the next run, so one run does not spin forever.
					var now = _time.GetUtcNow();
					// sendAll takes every window, including ones still collecting or waiting for a
					// retry.
					due = _batches.Where(batch => sendAll || DueAt(batch) <= now).ToList();

					foreach (var batch in due)
						batch.NextAttemptAt = now;
				}

				// Write it only when this run has anything.
				if (due.Count > 0)
					Persist();

				foreach (var batch in due)
				{
					cancellationToken.ThrowIfCancellationRequested();
					await SendAsync(batch, cancellationToken).ConfigureAwait(false);
				}
			}
			finally
			{
				// Rearms the timer even after a failure or cancellation, so retry times set by
				// OnSendFailed take effect here.
				lock (_lock)
					ScheduleWakeUp(_time.GetUtcNow());
			}
		}
		finally
		{
			_processGate.Release();
		}
	}

	private async Task SendAsync(ClientNotificationBatch batch, CancellationToken cancellationToken)
	{
		IReadOnlyCollection<long> documentIds;
		// Re-read under the same lock that collects new ids.
		lock (_lock)
		{
			// OnJobsRemoved may have dropped the window after it was picked up.
			if (!_batches.Contains(batch))
				return;
			// This is a snapshot. After pickup the ids can only shrink, through OnJobsRemoved, and
			// never grow, because the window has stopped collecting.
			documentIds = batch.DocumentIds.ToList();
		}

		var args = new SendBatchClientNotificationArgs(batch.AccountId, documentIds);

		try
		{
			await _accountClient.SendBatchClientNotificationAsync(args, cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// Quitting the app must not leave an announcement that exit killed
			// in flight marked as failed.
			_logger.Debug("Client notification send cancelled; it stays queued", batch.AccountId);
			return;
		}
		catch (Exception ex)
		{
			OnSendFailed(batch, documentIds, ex);
			return;
		}

		// From here on the account is already notified, so a local failure
		// must never put this window back into the queue: the retry would
		// send it a second time.
		OnSent(batch, documentIds);
	}

	private void OnSent(ClientNotificationBatch batch, IReadOnlyCollection<long> documentIds)
	{
		// Before anything else, so a bookkeeping failure further down
		// does not hide that the send succeeded.
		_logger.Info("Client notification accepted", batch.AccountId, documentIds.Count);

		if (!IsDisposed)
		{
			try
			{
				MarkPendingToClient(documentIds);
			}
			catch (Exception ex)
			{
				// The announcement already reached the account, so this is
				// only about how the rows show.
				_logger.Error(ex, "Failed to show the announced documents as pending", batch.AccountId, documentIds.Count);
			}
		}

		lock (_lock)
			_batches.Remove(batch);
		Persist();

		// Service may be null, in which case no analytics entry is logged.
		ApplicationAnalytics.Service?.LogNotifyClientAction(documentIds.Count, isSuccess: true);

		if (IsDisposed)
			return;

		_presenter.ShowSent();
		RaiseChanged(documentIds);

		// Reading the status of the announced rows picks up the result the
		// backend recorded for them.
		if (!IsClosing)
			_ = RefreshStatusesAsync(documentIds);
	}

	private void OnSendFailed(
		ClientNotificationBatch batch,
		IReadOnlyCollection<long> documentIds,
		Exception exception)
	{
		// A send that fails while the app is closing is not counted.
		// The windows stay queued and go out on the next run.
		var kind = IsClosing
			? ClientNotificationFailureKind.Transient
			: ClientNotificationFailureClassifier.Classify(exception);

		bool gaveUp;
		List<long> abandonedIds;
		lock (_lock)
		{
			var now = _time.GetUtcNow();
			switch (kind)
			{
				case ClientNotificationFailureKind.Transient:
					// Not counted and never gives up.
					batch.TransientFailures++;
					batch.NextAttemptAt = now + RetryDelay(batch.TransientFailures, exception);
					gaveUp = false;
					break;
				case ClientNotificationFailureKind.Rejected:
					// Retrying would just repeat the same refused send.
					gaveUp = true;
					break;
				default:
					batch.CountedFailures++;
					// With MaxCountedFailures at 5, the fifth counted failure gives up, after four
					// retries.
					gaveUp = batch.CountedFailures >= MaxCountedFailures;
					if (!gaveUp)
						batch.NextAttemptAt = now + RetryDelay(batch.CountedFailures, exception);
					break;
			}

			// Read from the batch, not from documentIds, because OnJobsRemoved may have taken ids
			// out during the send.
			abandonedIds = gaveUp ? batch.DocumentIds.ToList() : [];
			if (gaveUp)
				_batches.Remove(batch);
		}

		Persist();
		LogSendFailure(kind, gaveUp, batch, documentIds, exception);

		if (!gaveUp)
			return;

		// Gave up: the documents are uploaded, so they stop being queued and
		// the banner says the client case was not notified.
		ApplicationAnalytics.Service?.LogNotifyClientAction(documentIds.Count, isSuccess: false);

		if (IsDisposed)
			return;

		_presenter.ShowFailed();
		RaiseChanged(abandonedIds);
	}

	private void LogSendFailure(
		ClientNotificationFailureKind kind,
		bool gaveUp,
		ClientNotificationBatch batch,
		IReadOnlyCollection<long> documentIds,
		Exception? exception)
	{
		switch (kind)
		{
			case ClientNotificationFailureKind.Transient:
				_logger.Info(
					"Client notification not sent yet; will retry",
					batch.AccountId, documentIds.Count, exception?.Message);
				break;
			case ClientNotificationFailureKind.Rejected when ClientNotificationFailureClassifier.IsMalformedRequest(exception):
				// The app sent something broken, or the server misreads a valid
				// request, so it is an error to report.
				_logger.Error(exception, "The server refused a malformed client notification; dropping it", batch.AccountId, documentIds.Count);
				break;
			case ClientNotificationFailureKind.Rejected:
				_logger.Warn(exception, "The server refused a client notification; dropping it", batch.AccountId, documentIds.Count);
				break;
			default:
				if (gaveUp)
					_logger.Error(exception, "Giving up on a client notification that keeps failing", batch.AccountId, documentIds.Count);
				else
					_logger.Warn(exception, "Client notification failed; will retry", batch.AccountId, documentIds.Count, batch.CountedFailures);
				break;
		}
	}

	/// <summary>
	/// Wait before the next attempt: 30 s after the first failure,
	/// then doubling up to the longest wait.
	/// </summary>
	private static TimeSpan RetryDelay(int failures, Exception? exception)
	{
		// With 1 failure the wait is 30 s, with 2 it is 60 s, with 3 it is 120 s and with 4 it is
		// 240 s. With 5 it would be 480 s and is cut to 5 min. The exponent stops at 10 so the
		// tick product cannot overflow for large counts. Both callers increment first, so failures
		// is at least 1.
		var delay = TimeSpan.FromTicks(FirstRetryDelay.Ticks *
			(long)Math.Pow(2, Math.Min(failures - 1, 10)));
		if (delay > MaxRetryDelay)
			delay = MaxRetryDelay;

		// Never faster than the server asks, within what is sane to wait.
		if (exception is RateLimitedException { RetryAfter: { } retryAfter } && retryAfter > delay)
			return retryAfter < MaxRetryAfter ? retryAfter : MaxRetryAfter;

		return delay;
	}

	private void MarkPendingToClient(IReadOnlyCollection<long> documentIds)
	{
		// Documents the account has already sent do not go back to pending.
		var ids = documentIds.ToHashSet();

		var jobs = _history.GetUploadHistory(job => job.UploadedDocument is { } document && ids.Contains(document.Id))
			.ToList();

		foreach (var job in jobs)
		{
			// Case is ignored when matching the state.
			if (string.Equals(job.UploadedDocument.NotificationState, "sent", StringComparison.OrdinalIgnoreCase))
				continue;

			job.UploadedDocument.NotificationState = "pending_to_client";
			_history.UpdateJob(job);
		}
	}

	private async Task RefreshStatusesAsync(IReadOnlyCollection<long> documentIds)
	{
		try
		{
			await _history.UpdateDocumentsAsync(documentIds).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			// The announcement already reached the account, so this only means
			// the rows keep their pending state.
			_logger.Error(ex, "Failed to refresh the announced documents", documentIds.Count);
		}
	}

	private void OnAppStateChanged(object? sender, AppStateChangedEventArgs e)
	{
		// Announcements missed during the pause go out the moment the app
		// runs again, without waiting out their retry delay.
		if (e.OldState.Lifecycle != AppLifecycleState.Paused || e.NewState.Lifecycle != AppLifecycleState.Running)
			return;

		var released = 0;
		lock (_lock)
		{
			// Nothing is queued, so there is no wake-up either.
			if (_batches.Count == 0)
				return;

			var now = _time.GetUtcNow();
			// Collecting windows keep their window end. Only windows that were retrying or sending
			// are released.
			foreach (var batch in _batches.Where(batch => !IsCollecting(batch)))
			{
				batch.NextAttemptAt = now;
				released++;
			}
		}

		if (released > 0)
			Persist();
		// Woken even when nothing was released, because ScheduleWakeUp left the timer alone during
		// the pause and only a run rearms it.
		WakeUp();
	}

	private void OnJobsRemoved(object? sender, UploadJobsEventArgs e)
	{
		// Jobs without an uploaded document cannot have a queued notification.
		var dropped = new List<Document>();
		lock (_lock)
		{
			foreach (var job in e.UploadJobs)
			{
				if (job.UploadedDocument is not { } document)
					continue;

				var removed = false;
				foreach (var batch in _batches)
					removed |= batch.DocumentIds.Remove(document.Id);
				if (removed)
					dropped.Add(document);
			}

			if (dropped.Count == 0)
				return;

			// A window that lost every id has nothing left to announce.
			_batches.RemoveAll(batch => batch.DocumentIds.Count == 0);
		}

		foreach (var document in dropped)
			_logger.Info("Queued client notification dropped: its document left the history", document.AccountId, document.Id);

		Persist();
		RaiseChanged(dropped.Select(x => x.Id).ToList());
	}

	private void ScheduleWakeUp(DateTimeOffset now)
	{
		// While closing or paused the timer is not rearmed. A timer that fires anyway hits the
		// early return in ProcessAsync.
		if (_timer is null || IsClosing || IsPaused)
			return;

		if (_batches.Count == 0)
		{
			_timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
			return;
		}

		var nextAt = _batches.Min(DueAt);
		if (nextAt > now)
			_timer.Change(nextAt - now, Timeout.InfiniteTimeSpan);

		// Overdue windows are picked up right away.
		if (nextAt <= _time.GetUtcNow())
			WakeUp();
	}

	/// <summary>
	/// The id list is copied so storage serializes a snapshot outside _lock while Enqueue keeps
	/// changing the live lists.
	/// </summary>
	private static ClientNotificationBatch Copy(ClientNotificationBatch batch) => new()
	{
		Id = batch.Id,
		AccountId = batch.AccountId,
		OpenedAt = batch.OpenedAt,
		DocumentIds = batch.DocumentIds.ToList(),
		CountedFailures = batch.CountedFailures,
		TransientFailures = batch.TransientFailures,
		NextAttemptAt = batch.NextAttemptAt
	};

	/// <summary>
	/// A null NextAttemptAt means the window still collects ids and is due when its window ends.
	/// </summary>
	private static bool IsCollecting(ClientNotificationBatch batch) => batch.NextAttemptAt is null;

	/// <summary>
	/// A window opened at 12:00:00 with no attempt yet is due at 12:00:30.
	/// </summary>
	private static DateTimeOffset DueAt(ClientNotificationBatch batch) =>
		batch.NextAttemptAt ?? batch.OpenedAt + Window;

	private int CountQueuedDocuments()
	{
		lock (_lock)
			return _batches.Sum(batch => batch.DocumentIds.Count);
	}

	private void RaiseChanged(IReadOnlyCollection<long> documentIds) =>
		Changed?.Invoke(this, new ClientNotificationQueueChangedEventArgs(documentIds));

	/// <summary>
	/// Never call this while holding _lock. It takes _writeLock first and then _lock, so a caller
	/// holding _lock could deadlock with another writer that holds _writeLock and waits for _lock.
	/// </summary>
	private void Write()
	{
		// Checked under the same lock the queue file is written under, so
		// nothing is saved once the queue is disposed: the next session
		// must not inherit this one's backlog.
		lock (_writeLock)
		{
			// Enqueue lets this exception reach its caller after rolling back its id, while
			// Persist swallows it.
			ObjectDisposedException.ThrowIf(IsDisposed, this);

			List<ClientNotificationBatch> batches;
			lock (_lock)
				batches = _batches.Select(Copy).ToList();
			_storage.Save(batches);
		}
	}

	private void Persist()
	{
		try
		{
			Write();
		}
		catch (ObjectDisposedException) when (IsDisposed)
		{
			// Login is over for this account, so the queue it described is
			// gone and this is not a failure.
			_logger.Debug("Client notification queue change not saved: the login is over", CountQueuedDocuments());
		}
		catch (Exception ex)
		{
			// The queue stays queued in memory, so announcements still go out
			// during this run. Only what would survive a crash is degraded.
			_logger.Warn(ex, "Failed to save the client notification queue", CountQueuedDocuments());
		}
	}
}
