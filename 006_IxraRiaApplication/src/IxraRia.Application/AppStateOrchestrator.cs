/*
 * Turns events from the login service, session pause service, update service, data-access wrapper
 * and event bus into calls on the app state controller, and manages the accounts service and login
 * scope of each session. A login opens the login scope, resolves and starts the accounts service,
 * and switches to logged in. A logout detaches that service, stops it, and only after the stop
 * resets the scope it captured. Force-update checks run fire-and-forget behind a lock-guarded gate
 * with a cooldown, and they end the session when a logged-in build turns out to need a critical
 * update. Every handler subscribed in the constructor is removed again in Dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Events;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Application;

/// <summary>
/// Orchestrates application state transitions by responding to authentication,
/// pause/resume, underlying service state changes, and the UI lifecycle.
/// Updates authorization state and controls account data synchronization.
/// </summary>
public sealed class AppStateOrchestrator : IDisposable
{
    /// <summary>
    /// Bounds the synchronous wait in SafeStopAccountsService, which only Dispose calls.
    /// </summary>
    private static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Minimal time between two completed force-update checks.
    /// </summary>
    private static readonly TimeSpan ForceUpdateCheckCooldown = TimeSpan.FromMinutes(5);

    private readonly IDataAccessWrapper _dataAccessWrapper;
    private readonly ILoginService _loginService;
    private readonly ISessionPauseService _sessionPauseService;
    private readonly IUpdateService _updateService;
    private readonly IAppStateController _appStateController;
    private readonly IAuthorizationState _authorizationState;
    private readonly IConnectionInfo _connectionState;
    private readonly ITimeProvider _timeProvider;
    private readonly IEventBus _eventBus;

    /// <summary>
    /// Reads the controller's state on every access, so each check sees the latest state rather
    /// than a snapshot.
    /// </summary>
    private AppState AppState => _appStateController.CurrentState;
    /// <summary>
    /// Set by OnLoggedIn and cleared by OnLoggedOut; readers first copy it to a local, because a
    /// logout on another thread may set it to null between the check and the use.
    /// </summary>
    private IAccountsService? _accountsService;
    private readonly ILogger _logger = LogManager.GetLogger();
    /// <summary>
    /// Guards _lastForceUpdateCheckUtc and _forceUpdateCheckRunning together, so the running test,
    /// the cooldown test and setting the flag happen as one step.
    /// </summary>
    private readonly object _forceUpdateCheckLock = new();
    /// <summary>
    /// Null until the first check that counts as completed, so the first check is never held back
    /// by the cooldown.
    /// </summary>
    private DateTime? _lastForceUpdateCheckUtc;
    /// <summary>
    /// True while a check is outstanding, so overlapping login and logout paths start at most one
    /// check at a time.
    /// </summary>
    private bool _forceUpdateCheckRunning;

    // Set by the log-out request and cleared by the next login: while it is set, token errors
    // of the dying session are not treated as an external session end.
    private volatile bool _logOutRequested;

    public AppStateOrchestrator(
        IDataAccessWrapper dataAccessWrapper,
        ILoginService loginService,
        ISessionPauseService sessionPauseService,
        IUpdateService updateService,
        IAppStateController appStateController,
        IAuthorizationState authorizationState,
        IConnectionInfo connectionState,
        ITimeProvider timeProvider,
        IEventBus eventBus)
    {
        _dataAccessWrapper = dataAccessWrapper;
        _loginService = loginService;
        _sessionPauseService = sessionPauseService;
        _updateService = updateService;
        _appStateController = appStateController;
        _authorizationState = authorizationState;
        _connectionState = connectionState;
        _timeProvider = timeProvider;
        _eventBus = eventBus;

        _dataAccessWrapper.AuthorizationError += OnAuthorizationError;
        _eventBus.Subscribe<LogOutFlushRequestedEvent>(OnLogOutFlushRequested);
        _loginService.LoggedIn += OnLoggedIn;
        _loginService.LoggedOut += OnLoggedOut;
        _loginService.ErrorOccurred += OnErrorOccurred;
        _loginService.TwoFaRequired += OnTwoFaRequired;
        _loginService.FirmSelectionRequired += OnFirmSelectionRequired;
        _sessionPauseService.SessionPaused += OnSessionPaused;
        _sessionPauseService.SessionResumed += OnSessionResumed;
        _updateService.UpdateRequired += OnForceUpdateRequired;
    }

    /// <summary>
    /// Stops the accounts service, waiting up to DefaultStopTimeout, before any handler is
    /// detached.
    /// </summary>
    public void Dispose()
    {
        SafeStopAccountsService();
        _updateService.UpdateRequired -= OnForceUpdateRequired;
        _sessionPauseService.SessionResumed -= OnSessionResumed;
        _sessionPauseService.SessionPaused -= OnSessionPaused;
        _loginService.FirmSelectionRequired -= OnFirmSelectionRequired;
        _loginService.TwoFaRequired -= OnTwoFaRequired;
        _loginService.ErrorOccurred -= OnErrorOccurred;
        _loginService.LoggedOut -= OnLoggedOut;
        _loginService.LoggedIn -= OnLoggedIn;
        _dataAccessWrapper.AuthorizationError -= OnAuthorizationError;
        _eventBus.Unsubscribe<LogOutFlushRequestedEvent>(OnLogOutFlushRequested);
    }

    /// <summary>
    /// Runs when a log-out flush is requested on the event bus; adding the stop task to FlushTasks
    /// lets the publisher wait for the accounts service to stop.
    /// </summary>
    private void OnLogOutFlushRequested(LogOutFlushRequestedEvent flushRequested)
    {
        // The request marks the logout as deliberate.
        _logOutRequested = true;

        // The account-service stop joins the log-out flush.
        var accountsService = _accountsService;
        if (accountsService != null)
        {
            flushRequested.FlushTasks.Add(accountsService.StopAsync());
        }
    }

    /// <summary>
    /// Turns a refused request into a logout carrying that reason; exceptions are logged here so
    /// they never reach the data-access wrapper that raised the event. Reasons other than
    /// TokenIssues still log out even while _logOutRequested is set.
    /// </summary>
    private void OnAuthorizationError(RequestCancellationReason reason)
    {
        // A token error from a session that is already being logged out needs no second log out.
        if (_logOutRequested && reason == RequestCancellationReason.TokenIssues)
        {
            _logger.Info("A request of the session being logged out was refused; the log out is already under way.");
            return;
        }

        try
        {
            OnLoggedOut(reason);
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    private void OnSessionPaused()
    {
        try
        {
            // Only switches when the lifecycle is not already Paused, so a repeated pause event
            // sets nothing again.
            if (AppState.Lifecycle != AppLifecycleState.Paused)
            {
                _appStateController.SetLifecycle(AppLifecycleState.Paused);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Orchestrator: OnSessionPaused failed to Set paused Lifecycle state");
        }
    }

    private void OnSessionResumed()
    {
        try
        {
            // Only a Paused lifecycle goes back to Running; any other lifecycle is left unchanged.
            if (AppState.Lifecycle == AppLifecycleState.Paused)
            {
                _appStateController.SetLifecycle(AppLifecycleState.Running);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Orchestrator: OnSessionResumed failed to Set running Lifecycle state");
        }
    }

    /// <summary>
    /// Cleared before the try block, so the flag is reset even if the rest of the login fails.
    /// </summary>
    private void OnLoggedIn(LoggedInEventArgs e)
    {
        // A new login: its requests may again report a dead session.
        _logOutRequested = false;

        try
        {
            // A build below the minimal supported version must not keep a session.
            if (_updateService.HasCriticalUpdate)
            {
                // This runs before any session setup, so an unsupported build never updates the
                // authorization state, never creates scoped clients and never starts the accounts
                // service.
                HoldUnsupportedBuild();
                return;
            }

            // Order matters: the authorization state is copied from the login service first,
            // because the telemetry scope and the scoped clients on the next two lines read their
            // user, firm and domain from it.
            _authorizationState.Update(_loginService);
            SentryConfigurationExtension.UpdateScopeInfo(_authorizationState.UserId, _authorizationState.FirmId, _authorizationState.Domain);
            _dataAccessWrapper.InitScopedClients(_authorizationState);

            // Opened before the ServiceContainer lookups below; OnLoggedOut later captures
            // ServiceContainer.Scope and has EndLoginScope reset it.
            LoginScope.Open();

            var featureService = ServiceContainer.Get<IApplicationFeatureService>();
            // Not awaited: the login goes on at once, and only a faulted initialization is logged.
            _ = featureService.EnsureInitialized().ContinueWith(
                x => _logger.Error(x.Exception!, "Failed to initialize application features"),
                TaskContinuationOptions.OnlyOnFaulted);

            _accountsService = ServiceContainer.Get<IAccountsService>();
            // Also not awaited; the field is set before the start finishes, so a logout or flush
            // request that arrives meanwhile can still stop this instance.
            _ = _accountsService.StartAsync().ContinueWith(x => _logger.Error(x.Exception!, "Failed to start account service"),
                TaskContinuationOptions.OnlyOnFaulted);

            // A login flagged IsPausedLogin starts in the Paused lifecycle, and any other login
            // starts in Running.
            _appStateController.SwitchToLoggedIn(e.IsPausedLogin ? AppLifecycleState.Paused : AppLifecycleState.Running);

            // The force-update answer may have changed while the login was being processed.
            if (_updateService.HasCriticalUpdate)
            {
                HoldUnsupportedBuild();
                return;
            }

            // With self-install enabled, no force-update check is started after the login.
            if (!_updateService.IsSelfInstallEnabled)
            {
                StartForceUpdateCheck();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to process logged in.");
        }
    }

    // Ends the session of an unsupported build and then switches to the update page,
    // unless a new session has been logged in meanwhile.
    private void HoldUnsupportedBuild()
    {
        _logger.Info("A session is open on a build below the minimal supported version; ending the session.");

        // The continuation runs whether ending the session succeeded or failed, so the update page
        // is always requested; it catches its own exceptions because nothing observes the returned
        // task.
        _loginService.EndSessionByAppAsync().ContinueWith(endSession =>
        {
            try
            {
                if (endSession.IsFaulted)
                    _logger.Error(endSession.Exception!, "Failed to end the session of an unsupported build.");
                _appStateController.SwitchToUpdateUnlessLoggedIn();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to show the update page after ending the session of an unsupported build.");
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private void OnTwoFaRequired(TwoFaType type, bool canFallbackToSms)
    {
        try
        {
            _appStateController.SwitchTo2FaRequired(type, canFallbackToSms);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to process 2fa required.");
        }
    }

    private void OnFirmSelectionRequired()
    {
        try
        {
            _appStateController.SwitchToFirmSelection();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to process firm selection required.");
        }
    }

    private void OnLoggedOut()
    {
        OnLoggedOut(null);
    }

    /// <summary>
    /// A null reason comes from the login service's LoggedOut event and maps to a null error code,
    /// as does any reason the switch below does not list.
    /// </summary>
    private void OnLoggedOut(RequestCancellationReason? reason)
    {
        try
        {
            SentryConfigurationExtension.ClearScopeInfo();
            // The field is cleared before the stop, so a new login may assign a fresh service
            // while the old one, kept in the local, is still stopping.
            var accountsService = _accountsService;
            _accountsService = null;
            // Captured now, so EndLoginScope resets only this session's scope even if a new login
            // replaces it before the stop finishes.
            var endedScope = ServiceContainer.Scope;
            // With no accounts service, a completed task stands in and the scope is ended at once;
            // otherwise the continuation runs after the stop in any final state and receives its
            // exception, or null.
            _ = (accountsService?.StopAsync() ?? Task.CompletedTask).ContinueWith(
                stop => EndLoginScope(endedScope, stop.Exception),
                TaskScheduler.Default);

            _connectionState.IsAuthorized = false;
            var authError = reason switch
            {
                RequestCancellationReason.ExpiredRequest => AuthErrorCode.ExpiredRequest,
                RequestCancellationReason.InvalidCredentials => AuthErrorCode.InvalidCredentials,
                RequestCancellationReason.UserDeactivated => AuthErrorCode.UserDeactivated,
                RequestCancellationReason.TokenIssues => AuthErrorCode.TokenIssues,
                RequestCancellationReason.SessionPaused => AuthErrorCode.SessionPaused,
                RequestCancellationReason.ServerOffline => AuthErrorCode.ServerOffline,
                RequestCancellationReason.Unknown => AuthErrorCode.Unexpected,
                _ => (AuthErrorCode?)null
            };
            _appStateController.SwitchToLoggedOut(authError);

            // Logging out of a paused session puts the lifecycle back to Running.
            if (AppState.Lifecycle == AppLifecycleState.Paused)
            {
                _appStateController.SetLifecycle(AppLifecycleState.Running);
            }

            // Session ended — pull a fresh force-update answer.
            StartForceUpdateCheck();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to process logout.");
        }
    }

    // Runs after the account service has stopped (or failed to stop) and resets the ended
    // session's scope, unless a new login has already replaced it.
    private void EndLoginScope(IServiceScope? endedScope, AggregateException? accountsStopFailure)
    {
        if (accountsStopFailure != null)
        {
            _logger.Error(accountsStopFailure, "Failed to stop account service");
        }

        // A null scope means no scope was current at logout, so there is nothing to reset.
        if (endedScope == null)
        {
            return;
        }

        try
        {
            // Returns false when the current scope is no longer the one captured at logout, in
            // which case it is left in place.
            if (!ServiceContainer.ResetScopeIfCurrent(endedScope))
            {
                _logger.Info("The ended session's scope was already replaced by a new login.");
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to end the login scope.");
        }
    }

    /// <summary>
    /// Fire-and-forget force-update check after a login or a session end. It reports through
    /// <see cref="IUpdateService.UpdateRequired"/>, and <see cref="OnForceUpdateRequired"/> then
    /// routes the update gate.
    /// </summary>
    private void StartForceUpdateCheck()
    {
        // Refused while a check is running or within the cooldown; the caller simply gets no
        // check.
        if (!TryEnterForceUpdateCheck())
        {
            return;
        }

        _updateService.CheckForUpdates().ContinueWith(check =>
        {
            // True only when the check ran to completion and returned true; a faulted or cancelled
            // check, or one that returned false, leaves the cooldown unset.
            var computed = check.IsCompletedSuccessfully && check.Result;
            // The gate is released before logging and before any session is ended, so a later call
            // can start a new check.
            LeaveForceUpdateCheck(computed);

            if (check.IsFaulted)
            {
                _logger.Error(check.Exception!, "Forced-update check failed; login stays available.");
            }

            // A session is ended only when the state still shows a login after the check, so a
            // check finishing after a logout does not hold the build.
            if (computed && IsSignedInOnUnsupportedManagedBuild())
            {
                HoldUnsupportedBuild();
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private bool IsSignedInOnUnsupportedManagedBuild()
    {
        // All three must hold: logged in, self-install disabled, and a critical update flagged.
        return AppState.AuthInfo.State == AuthState.LoggedIn
               && !_updateService.IsSelfInstallEnabled
               && _updateService.HasCriticalUpdate;
    }

    private bool TryEnterForceUpdateCheck()
    {
        lock (_forceUpdateCheckLock)
        {
            if (_forceUpdateCheckRunning)
            {
                return false;
            }

            // Example: with the last counted check at 10:00, a call at 10:03 is refused (3 minutes
            // is under 5), while a call at 10:05 proceeds (5 minutes is not under 5).
            if (_lastForceUpdateCheckUtc is { } lastUtc
                && _timeProvider.UtcNow - lastUtc < ForceUpdateCheckCooldown)
            {
                return false;
            }

            // Set inside the lock, so a concurrent caller sees it and is refused.
            _forceUpdateCheckRunning = true;
            return true;
        }
    }

    private void LeaveForceUpdateCheck(bool releaseRead)
    {
        lock (_forceUpdateCheckLock)
        {
            _forceUpdateCheckRunning = false;

            // Only a completed check starts the cooldown, so a failed check can be retried at once.
            if (releaseRead)
            {
                _lastForceUpdateCheckUtc = _timeProvider.UtcNow;
            }
        }
    }

    /// <summary>
    /// Raised by the update service; the controller is asked to show the update page unless a user
    /// is logged in, and a logged-in session is held through HoldUnsupportedBuild instead.
    /// </summary>
    private void OnForceUpdateRequired()
    {
        try
        {
            _appStateController.SwitchToUpdateUnlessLoggedIn();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to process force update required.");
        }
    }

    private void OnErrorOccurred(LoginErrors errorCode, string errorMsg)
    {
        try
        {
            // LoginErrors.ClientVersionBlocked — the force-apply answer the log-in response
            // itself carries: the update interlock, never an error to render.
            if (errorCode == LoginErrors.ClientVersionBlocked)
            {
                _appStateController.SwitchToUpdateUnlessLoggedIn();
                return;
            }

            // Any code not listed maps to Unexpected, so SetError always receives a value.
            var error = errorCode switch
            {
                LoginErrors.TwoFaInvalidCode => AuthErrorCode.TwoFaInvalidCode,
                LoginErrors.TwoFaExpiredCode => AuthErrorCode.TwoFaExpiredCode,
                LoginErrors.WrongDomainErrorCode => AuthErrorCode.WrongDomainErrorCode,
                LoginErrors.TwoFaSmsCodeRequestLimitReached => AuthErrorCode.TwoFaSmsCodeRequestLimitReached,
                LoginErrors.TwoFaEmailCodeRequestLimitReached => AuthErrorCode.TwoFaEmailCodeRequestLimitReached,
                LoginErrors.UserBlocked => AuthErrorCode.UserBlocked,
                LoginErrors.InvalidCredentials => AuthErrorCode.InvalidCredentials,
                LoginErrors.InvalidCredentialsGoogle => AuthErrorCode.InvalidCredentialsGoogle,
                LoginErrors.ServerOffline => AuthErrorCode.ServerOffline,
                LoginErrors.UserDeactivated => AuthErrorCode.UserDeactivated,
                LoginErrors.ManagerAccountExpected => AuthErrorCode.ManagerAccountExpected,
                LoginErrors.NoCreateDocumentPermission => AuthErrorCode.NoCreateDocumentPermission,
                LoginErrors.TooManyLoginAttempts => AuthErrorCode.TooManyLoginAttempts,
                LoginErrors.TwoFaEmailCurrentCodeAttemptsExhausted => AuthErrorCode.TwoFaEmailCurrentCodeAttemptsExhausted,
                LoginErrors.TwoFaSmsCurrentCodeAttemptsExhausted => AuthErrorCode.TwoFaSmsCurrentCodeAttemptsExhausted,
                LoginErrors.TwoFaAllOtpExhausted => AuthErrorCode.TwoFaAllOtpExhausted,
                LoginErrors.TwoFaMaxRetryAttemptsForCurrent2FaMethod => AuthErrorCode.TwoFaMaxRetryAttemptsForCurrentMethod,
                LoginErrors.SessionExpired => AuthErrorCode.SessionExpired,
                _ => AuthErrorCode.Unexpected
            };

            _appStateController.SetError(error, errorMsg);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to process login error occurred.");
        }
    }

    /// <summary>
    /// Used only by Dispose; the field is not cleared here.
    /// </summary>
    private void SafeStopAccountsService()
    {
        if (_accountsService == null)
        {
            return;
        }

        try
        {
            // Task.Run with an async delegate returns a task that tracks StopAsync itself, so Wait
            // times out after DefaultStopTimeout while the stop may go on running; a failed stop
            // surfaces as an exception from Wait and is logged below.
            if (!Task.Run(_accountsService.StopAsync).Wait(DefaultStopTimeout))
            {
                _logger.Warn($"Failed to stop account service for '{DefaultStopTimeout}'.");
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to stop account service.");
        }
    }
}
