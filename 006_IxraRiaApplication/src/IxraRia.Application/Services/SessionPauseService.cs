/*
 * Tracks a paused session: it stores when the pause expires, logs the user out once it expires,
 * and resumes or ends the pause on request. The data-access wrapper's SessionPaused event is
 * passed straight on to this service's subscribers. When the app-state lifecycle enters Paused, an
 * expiration timer starts; when it leaves Paused, the timer stops and the stored pause is cleared,
 * except on ShuttingDown. The stored expiry lets TryProcessPausedSessionLogOut and
 * RestorePauseAfterLogin either log out or re-enter Paused after a restart. _pauseLock guards the
 * single token source, so only the latest timer can expire.
 */
using System.Globalization;
using IxraRia.Analytics;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Services;

internal class SessionPauseService : ISessionPauseService, IDisposable
{
	private readonly ILoginService _loginService;
	private readonly ISessionManagementService _sessionManagementService;
	private readonly IAppStateProvider _appStateProvider;
	private readonly IAppStateController _appStateController;
	private readonly IDataAccessWrapper _dataAccessWrapper;
	private readonly IDeviceFingerprintService _deviceFingerprintService;
	private readonly ISessionPausePolicy _sessionPausePolicy;
	private readonly ITimeProvider _timeProvider;
	/// <summary>
	/// Times the expiration delay in Task.Delay. _timeProvider, by contrast, supplies the UtcNow
	/// used to compute and compare expiry moments.
	/// </summary>
	private readonly TimeProvider _clock;
	private readonly object _pauseLock = new object();
	/// <summary>
	/// True only while RestorePauseAfterLogin switches the lifecycle to Paused. If
	/// OnAppStateChanged runs during that switch, it returns early and leaves timer startup to the
	/// restore path.
	/// </summary>
	private volatile bool _isRestoring;
	/// <summary>
	/// Token source of the pending expiration wait. It is replaced on each start and is null when
	/// no wait is pending.
	/// </summary>
	private CancellationTokenSource? _expirationCts;
	private readonly ILogger _logger = LogManager.GetLogger();

	public SessionPauseService(ILoginService loginService, ISessionManagementService sessionManagementService, IAppStateProvider appStateProvider, IAppStateController appStateController, IDataAccessWrapper dataAccessWrapper, IDeviceFingerprintService deviceFingerprintService, ISessionPausePolicy sessionPausePolicy, ITimeProvider timeProvider, TimeProvider clock)
	{
		_loginService = loginService;
		_sessionManagementService = sessionManagementService;
		_appStateProvider = appStateProvider;
		_appStateController = appStateController;
		_dataAccessWrapper = dataAccessWrapper;
		_deviceFingerprintService = deviceFingerprintService;
		_sessionPausePolicy = sessionPausePolicy;
		_timeProvider = timeProvider;
		_clock = clock;
		// These subscriptions are removed again in Dispose.
		_dataAccessWrapper.SessionPaused += OnDataAccessSessionPaused;
		_appStateProvider.StateChanged += OnAppStateChanged;
	}

	public event Action? SessionPaused;

	public event Action? SessionResumed;

	public void Dispose()
	{
		_dataAccessWrapper.SessionPaused -= OnDataAccessSessionPaused;
		_appStateProvider.StateChanged -= OnAppStateChanged;
	}

	/// <summary>
	/// Analytics are sent before the resume is attempted. If the resume fails, a logout is
	/// attempted and false is returned; a failed logout is itself only logged.
	/// </summary>
	public async Task<bool> ResumeSessionAsync()
	{
		try
		{
			_logger.Debug("Resuming paused session...");
			SendSessionResumedAnalytics();
			await _dataAccessWrapper.ResumeSession();
			RaiseSessionResumed();
			_logger.Info("Session resumed successfully.");
			return true;
		}
		catch (Exception unexpectedException)
		{
			_logger.LogGenericException(unexpectedException, "ResumeSessionAsync failed, logging out.");
			await TryLogOutAfterResumeFailure();
			return false;
		}
	}

	/// <summary>
	/// Failures are logged and not rethrown, so callers cannot tell whether the logout succeeded.
	/// </summary>
	public async Task TerminatePausedSession()
	{
		try
		{
			SendLogoutFromPausedSessionAnalytics();
			await _loginService.LogOut();
		}
		catch (Exception unexpectedException)
		{
			_logger.LogGenericException(unexpectedException, "TerminatePausedSession failed.");
		}
	}

	/// <summary>
	/// An app already in Paused counts as paused without asking the server. Otherwise, a
	/// RequestCancelledException with reason SessionPaused means paused, normal completion means
	/// not paused, and any other error is logged and rethrown.
	/// </summary>
	public async Task<bool> CheckSessionPausedAsync()
	{
		if (_appStateProvider.CurrentState.Lifecycle == AppLifecycleState.Paused)
		{
			return true;
		}
		try
		{
			await _dataAccessWrapper.CheckSessionPauseStatus();
			return false;
		}
		catch (RequestCancelledException ex) when (ex.Reason == RequestCancellationReason.SessionPaused)
		{
			return true;
		}
		catch (Exception unexpectedException)
		{
			_logger.LogGenericException(unexpectedException, "CheckSessionPausedAsync failed");
			throw;
		}
	}

	/// <summary>
	/// Logs out only when a stored pause exists and its remaining time is zero, because past
	/// expiries are clamped to zero. No stored pause, an expiry that cannot be parsed, or time
	/// still remaining all return false. The stored pause is cleared before LogOut.
	/// </summary>
	public async Task<bool> TryProcessPausedSessionLogOut()
	{
		TimeSpan? remaining = GetPausedSessionRemainingTime();
		if (!remaining.HasValue || remaining.Value > TimeSpan.Zero)
		{
			return false;
		}
		_logger.Info("Persisted session pause expired during restart, logging out.");
		SendAutomaticLogoutAnalytics();
		_sessionManagementService.ClearSessionPaused();
		await _loginService.LogOut();
		return true;
	}

	/// <summary>
	/// Restores a still-running pause, but only when time remains and the user is logged in. For
	/// example, with expiry 10:30 and UtcNow 10:10, the lifecycle becomes Paused with a 20-minute
	/// timer.
	/// </summary>
	public void RestorePauseAfterLogin()
	{
		TimeSpan? timeSpan = GetPausedSessionRemainingTime();
		if (!timeSpan.HasValue || timeSpan.Value <= TimeSpan.Zero)
		{
			return;
		}
		TimeSpan value = timeSpan.Value;
		if (_appStateProvider.CurrentState.AuthInfo.State != AuthState.LoggedIn)
		{
			return;
		}
		_logger.Info("Restoring persisted session pause state.");
		_isRestoring = true;
		try
		{
			_appStateController.SetLifecycle(AppLifecycleState.Paused);
			StartExpirationTimer(value);
		}
		finally
		{
			// The finally block resets the flag even if SetLifecycle or the timer start throws, so
			// later lifecycle changes are handled normally.
			_isRestoring = false;
		}
	}

	private void OnDataAccessSessionPaused()
	{
		RaiseSessionPaused();
	}

	private void OnAppStateChanged(object? sender, AppStateChangedEventArgs eventArgs)
	{
		AppLifecycleState lifecycle = eventArgs.OldState.Lifecycle;
		AppLifecycleState lifecycle2 = eventArgs.NewState.Lifecycle;
		if (lifecycle != AppLifecycleState.Paused && lifecycle2 == AppLifecycleState.Paused)
		{
			if (_isRestoring)
			{
				return;
			}
			// An unexpired stored pause only restarts its timer, without storing it again or
			// sending analytics again. A missing or expired one is treated as a new pause:
			// analytics are sent, UtcNow plus the policy timeout is stored and the timer starts.
			TimeSpan? pausedSessionRemainingTime = GetPausedSessionRemainingTime();
			if (pausedSessionRemainingTime.HasValue && pausedSessionRemainingTime.Value > TimeSpan.Zero)
			{
				StartExpirationTimer(pausedSessionRemainingTime.Value);
			}
			else
			{
				SendSessionPausedAnalytics();
				PersistAndStartExpirationTracking();
			}
		}
		else if (lifecycle == AppLifecycleState.Paused && lifecycle2 != AppLifecycleState.Paused)
		{
			StopExpirationTracking();
			// Shutting down keeps the stored pause, so the next start can restore it or log out.
			if (lifecycle2 != AppLifecycleState.ShuttingDown)
			{
				_sessionManagementService.ClearSessionPaused();
			}
		}
	}

	private void PersistAndStartExpirationTracking()
	{
		TimeSpan timeout = _sessionPausePolicy.PausedSessionLogoutTimeout;
		_sessionManagementService.SetSessionPaused(_timeProvider.UtcNow + timeout);
		StartExpirationTimer(timeout);
	}

	private void StartExpirationTimer(TimeSpan timeout)
	{
		CancellationToken cancellationToken;
		lock (_pauseLock)
		{
			// The previous wait is cancelled before it is replaced, so only the newest wait can
			// reach HandleExpired. The wait itself starts outside the lock and is not awaited; it
			// catches its own errors.
			_expirationCts?.Cancel();
			_expirationCts?.Dispose();
			_expirationCts = new CancellationTokenSource();
			cancellationToken = _expirationCts.Token;
		}
		_ = WaitForExpirationAsync(timeout, cancellationToken);
	}

	private void StopExpirationTracking()
	{
		lock (_pauseLock)
		{
			_expirationCts?.Cancel();
			_expirationCts?.Dispose();
			_expirationCts = null;
		}
	}

	private TimeSpan? GetPausedSessionRemainingTime()
	{
		ApplicationContext.CurrentSession lastUsedSession = _sessionManagementService.GetLastUsedSession();
		// A null session, one that is not paused, or one without an expiry all count as no pause.
		if (lastUsedSession is not { IsSessionPaused: true, SessionPauseExpiresAt: not null })
		{
			return null;
		}
		// The parsed value has Kind Unspecified. DateTime subtraction ignores Kind, so the stored
		// string is compared as if it were UTC.
		if (!DateTime.TryParseExact(lastUsedSession.SessionPauseExpiresAt, "yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
		{
			return null;
		}
		TimeSpan timeSpan = result - _timeProvider.UtcNow;
		// An expiry exactly now or already past returns zero rather than a negative span. For
		// example, an expiry of 09:00 with UtcNow 09:05 returns zero.
		if (!(timeSpan > TimeSpan.Zero))
		{
			return TimeSpan.Zero;
		}
		return timeSpan;
	}

	private async Task WaitForExpirationAsync(TimeSpan timeout, CancellationToken cancellationToken)
	{
		try
		{
			// Cancelling the token through StartExpirationTimer or StopExpirationTracking ends
			// here with OperationCanceledException, which is ignored on purpose.
			await Task.Delay(timeout, _clock, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			await HandleExpired().ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exception)
		{
			_logger.Error(exception);
		}
	}

	/// <summary>
	/// This and the other analytics helpers catch and log their own errors, so an analytics failure
	/// does not interrupt the pause, resume or logout flow.
	/// </summary>
	private void SendSessionPausedAnalytics()
	{
		try
		{
			string sessionFingerprint = _deviceFingerprintService.GetFingerprint();
			ApplicationAnalytics.Service?.LogSessionPaused(sessionFingerprint);
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "Failed to send session_paused analytics event.");
		}
	}

	private void SendAutomaticLogoutAnalytics()
	{
		try
		{
			ApplicationAnalytics.Service?.LogPausedSessionAutomaticLogout();
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "Failed to send automatic_logout analytics event.");
		}
	}

	private void SendSessionResumedAnalytics()
	{
		try
		{
			string sessionFingerprint = _deviceFingerprintService.GetFingerprint();
			ApplicationAnalytics.Service?.LogSessionResumed(sessionFingerprint);
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "Failed to send SessionResumed analytics event.");
		}
	}

	private void SendLogoutFromPausedSessionAnalytics()
	{
		try
		{
			ApplicationAnalytics.Service?.LogLogoutFromPausedSession();
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "Failed to send LogoutFromPausedSession analytics event.");
		}
	}

	/// <summary>
	/// The state is checked again because it may have changed while the wait ran: the logout
	/// happens only if the user is still logged in and still Paused. If the logout fails, the
	/// stored pause is cleared so a later start does not find it.
	/// </summary>
	private async Task HandleExpired()
	{
		try
		{
			AppState currentState = _appStateProvider.CurrentState;
			if (currentState.AuthInfo.State != AuthState.LoggedIn || currentState.Lifecycle != AppLifecycleState.Paused)
			{
				return;
			}
			_logger.Info("Session pause expired, logging out.");
			SendAutomaticLogoutAnalytics();
			await _loginService.LogOut();
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "LogOut failed during session pause expiration. Clearing pause state for recovery on next restart.");
			try
			{
				_sessionManagementService.ClearSessionPaused();
			}
			catch (Exception innerException)
			{
				_logger.Error(innerException, "Failed to clear persisted pause state.");
			}
		}
	}

	private async Task TryLogOutAfterResumeFailure()
	{
		try
		{
			await _loginService.LogOut();
		}
		catch (Exception logoutException)
		{
			_logger.Error(logoutException, "ResumeSessionAsync: logout failed after unsuccessful resume.");
		}
	}

	/// <summary>
	/// Handler exceptions are logged rather than thrown into the data-access event. A throwing
	/// handler still stops any later handlers in the invocation list.
	/// </summary>
	private void RaiseSessionPaused()
	{
		try
		{
			this.SessionPaused?.Invoke();
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "SessionPaused event handler failed.");
		}
	}

	private void RaiseSessionResumed()
	{
		try
		{
			this.SessionResumed?.Invoke();
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "SessionResumed event handler failed.");
		}
	}
}
