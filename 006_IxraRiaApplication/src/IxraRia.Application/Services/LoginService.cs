/*
 * Drives sign-in and the life of a session. It keeps the LoginArgs of a login in progress, so a
 * two-factor code or a firm choice can be added and the login rerun. At startup it restores the
 * last stored session if it passes the expiry and keep-signed-in checks. It ends sessions on log
 * out, at the app's request, on expiry, or stands down when the backend rejects the token. A
 * session's end comes from its login moment, the configured lifetime and local midnight; a
 * background watch, guarded by a lock on its shared CancellationTokenSource, waits for that moment
 * in steps of at most an hour, announces the last day and then ends the session.
 */
using System.Buffers.Text;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using IxraRia.Analytics;
using static IxraRia.Application.ApplicationContext;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Events;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Common.EventBus;
using IxraRia.Configuration.Testing;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Exceptions;
using IxraRia.Common.Logging;
using IxraRia.DataAccess;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;
using IxraRia.Domain.Login;
using TwoFaType = IxraRia.Application.ApplicationState.TwoFaType;

namespace IxraRia.Application.Services;

internal partial class LoginService : ILoginService, IUserInfo
{
    private const string NoLoginArgsError = "No login args data";

    /// <summary>
    /// Both the default and the upper bound for SessionLifetime; ResolveSessionLifetime falls back
    /// to it for a missing or out-of-range request.
    /// </summary>
    internal static readonly TimeSpan MaxSessionLifetime = TimeSpan.FromDays(30);

    /// <summary>
    /// The longest single delay in WaitUntilAsync. After each step the remaining time is read again
    /// from the time provider, so a clock change takes effect within an hour.
    /// </summary>
    internal static readonly TimeSpan SessionExpiryPollInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// How long before expiry SessionEndingSoon fires. It is also the threshold a session interval
    /// must exceed to be announced at all.
    /// </summary>
    internal static readonly TimeSpan SessionEndingSoonNotice = TimeSpan.FromDays(1);

    /// <summary>
    /// The longest FlushBeforeLogOutAsync waits for pending work before log out goes ahead anyway.
    /// </summary>
    internal static readonly TimeSpan LogOutFlushTimeout = TimeSpan.FromSeconds(5);

    private readonly ILogger _logger = LogManager.GetLogger();

    private readonly IDataAccessWrapper _dataAccessWrapper;
    private readonly ISessionManagementService _sessionManagementService;
    private readonly IConnectionInfo _connectionState;
    private readonly IFirmInfoService _firmInfoService;
    private readonly IDeviceFingerprintService _deviceFingerprintService;
    private readonly ICountryService _countryService;
    private readonly IBootSessionService _bootSessionService;
    private readonly ITimeProvider _timeProvider;
    /// <summary>
    /// Receives the stored sessions whose tokens are dropped locally without a direct backend
    /// delete: invalid, legacy and expired sessions, sessions ended by the app, and failed log
    /// outs.
    /// </summary>
    private readonly IAuthTokenRevocationQueue _revocationQueue;
    private readonly IEventBus _eventBus;
    /// <summary>
    /// Used only to time the flush wait; all session time math goes through _timeProvider.
    /// </summary>
    private readonly TimeProvider _clock;

    private CurrentActor _currentActor;
    /// <summary>
    /// The single LoginArgs object of the login in progress. The continuation methods mutate it in
    /// place and rerun the login, and ClearAuthInfo nulls it.
    /// </summary>
    private LoginArgs _currentLoginArgs;
    /// <summary>
    /// Set on restore and on a fresh login. EndSession does not clear it, so it stays readable
    /// after log out.
    /// </summary>
    private string _lastSignedInEmail;

    /// <summary>
    /// Guards only _expiryWatchCts. The start and stop methods and the watch's own finally block
    /// all swap or cancel it, and stopping can be triggered from the data access AuthorizationError
    /// event.
    /// </summary>
    private readonly object _expiryWatchLock = new();
    /// <summary>
    /// Token source of the running watch, or null when none runs. Starting a new watch cancels the
    /// previous one, so at most one watch can act.
    /// </summary>
    private CancellationTokenSource _expiryWatchCts;
    /// <summary>
    /// Starts as a completed task, so SessionExpiryWatch can be awaited before any watch has
    /// started.
    /// </summary>
    private Task _expiryWatch = Task.CompletedTask;

    public LoginService(IDataAccessWrapper dataAccessWrapper, ISessionManagementService sessionManagementService,
        IConnectionInfo connectionState, IFirmInfoService firmInfoService,
        IDeviceFingerprintService deviceFingerprintService, ICountryService countryService,
        IBootSessionService bootSessionService, ITimeProvider timeProvider,
        IAuthTokenRevocationQueue revocationQueue, IEventBus eventBus, TimeProvider clock,
        ApplicationTestingOptions testingOptions)
    {
        _dataAccessWrapper = dataAccessWrapper;
        _sessionManagementService = sessionManagementService;
        _connectionState = connectionState;
        _firmInfoService = firmInfoService;
        _deviceFingerprintService = deviceFingerprintService;
        _countryService = countryService;
        _bootSessionService = bootSessionService;
        _timeProvider = timeProvider;
        _revocationQueue = revocationQueue;
        _eventBus = eventBus;
        _clock = clock;
        // Fixed at construction; the testing options can only shorten it, never lengthen it.
        SessionLifetime = ResolveSessionLifetime(testingOptions.SessionLifetime);
        // Lets a session end signalled by the backend stop the expiry watch.
        _dataAccessWrapper.AuthorizationError += OnAuthorizationError;
    }

    public event Action<LoggedInEventArgs> LoggedIn;
    public event Action<TwoFaType, bool> TwoFaRequired;
    public event Action LoggedOut;
    public event Action<DateTime> SessionEndingSoon;
    public event Action<LoginErrors, string> ErrorOccurred;
    public event Action FirmSelectionRequired;

    /// <summary>
    /// Returns 0 when no actor is set.
    /// </summary>
    public long FirmId => _currentActor?.FirmId ?? 0;

    /// <summary>
    /// Both the authorized flag and a stored session with a firm are needed; either one alone reads
    /// as not logged in.
    /// </summary>
    bool IUserInfo.IsLoggedIn => _connectionState.IsAuthorized && GetStoredSession()?.Firm != null;
    string IUserInfo.Firm => GetStoredSession()?.Firm;
    string IUserInfo.Login => GetStoredSession()?.Login;
    string IUserInfo.Domain => _sessionManagementService.GetAuthorizationInfo()?.Domain;
    /// <summary>
    /// Reports the actor's Id, not its UserId property; the analytics identity carries both.
    /// </summary>
    long? IUserInfo.UserId => CurrentActor?.Id;
    long? IUserInfo.FirmId => FirmId;

    string ILoginService.UserFullName => CurrentActor?.FullName;
    string ILoginService.FirmOwnerName => CurrentActor?.FirmOwner;
    string ILoginService.LoginEmail => GetLoginEmail();
    string ILoginService.LastSignedInEmail => _lastSignedInEmail;
    long? ILoginService.LoginFirmId => _currentLoginArgs?.FirmId;

    /// <remarks>
    /// Set a current actor may be the best chance for analytics service to define current user identity.
    /// We avoid extra developmentand use this backdoor.
    /// </remarks>
    public CurrentActor CurrentActor
    {
        get => _currentActor;
        set
        {
            _currentActor = value;
            // Every assignment also pushes the identity to analytics, and null resets it to None.
            // Nothing is pushed when no analytics service is present.
            ApplicationAnalytics.Service?.SetUserIdentity(_currentActor != null
                ? new AnalyticsUserIdentity(_currentActor.UserId, _currentActor.FirmId, _currentActor.Id)
                : AnalyticsUserIdentity.None);
        }
    }

    internal License License { get; private set; }

    internal Task SessionExpiryWatch => _expiryWatch;

    internal TimeSpan SessionLifetime { get; }

    public async Task<bool> LogIn(LoginArgs loginArgs)
    {
        // Replaces any earlier args, so a new login does not carry over a code or firm set during
        // a previous attempt.
        _currentLoginArgs = loginArgs;
        return await LogIn();
    }

    public async Task<bool> ContinueLoginWith2FaCode(TwoFaCode code)
    {
        // With no login in progress there is nothing to continue; the method returns false and
        // raises no error event.
        if (_currentLoginArgs != null)
        {
            _currentLoginArgs.SetCode(code);
            return await LogIn();
        }

        return false;
    }

    public async Task<bool> ContinueLoginWithFirmId(long firmId)
    {
        if (_currentLoginArgs != null)
        {
            _currentLoginArgs.SetFirmId(firmId);
            return await LogIn();
        }

        return false;
    }

    public async Task<TwoFaCodeRequestResult> RequestSmsCode()
    {
        // Unlike the continuation methods, this throws when no login is in progress.
        if (_currentLoginArgs == null)
        {
            throw new InvalidOperationException(NoLoginArgsError);
        }

        var loginClient = _dataAccessWrapper.GetLoginClient();

        try
        {
            return await loginClient.RequestSmsCode(_currentLoginArgs);
        }
        catch (AuthorizationException exception)
        {
            // Only the request-limit code raises an error event; any other authorization failure
            // returns null silently.
            if (exception.AuthErrorCode == AuthorizationErrorCodes.TwoFaSmsCodeRequestLimitReached)
            {
                ErrorOccurred?.Invoke(LoginErrors.TwoFaSmsCodeRequestLimitReached, exception.Message);
            }

            return null;
        }
        catch (Exception exception)
        {
            _logger.LogGenericException(exception, "RequestSmsCode failed");
            ErrorOccurred?.Invoke(LoginErrors.Unexpected, exception.Message);
            return null;
        }
    }

    public async Task<TwoFaCodeRequestResult> RequestEmailCode()
    {
        if (_currentLoginArgs == null)
        {
            throw new InvalidOperationException(NoLoginArgsError);
        }

        var loginClient = _dataAccessWrapper.GetLoginClient();

        try
        {
            return await loginClient.RequestEmailCode(_currentLoginArgs);
        }
        catch (AuthorizationException exception)
        {
            // Same pattern as the SMS request; every failure path falls through to the final null.
            if (exception.AuthErrorCode == AuthorizationErrorCodes.TwoFaEmailCodeRequestLimitReached)
            {
                ErrorOccurred?.Invoke(LoginErrors.TwoFaEmailCodeRequestLimitReached, exception.Message);
            }
        }
        catch (Exception exception)
        {
            _logger.LogGenericException(exception, "RequestEmailCode failed");
            ErrorOccurred?.Invoke(LoginErrors.Unexpected, exception.Message);
        }

        return null;
    }

    public async Task<bool> TryLogInWithExistingSession()
    {
        try
        {
            // Runs first, so a legacy session is queued for revocation and removed even though it
            // is never restored.
            EndLegacySession();

            _logger.Trace("Checking for existing session...");

            var lastUsedSession = _sessionManagementService.GetLastUsedSession();

            if (lastUsedSession == null)
            {
                _logger.Trace("No last used session found.");
                _connectionState.IsAuthorized = false;
                LoggedOut?.Invoke();
                return false;
            }

            // A session is invalid when it has expired, or when keep-signed-in is off and it
            // belongs to another OS logon session.
            if (!ValidateSession(lastUsedSession))
            {
                // Only expiry raises SessionExpired. A non-kept session from an earlier logon ends
                // silently, and control falls through to the false return after the try.
                var isExpired = !IsSessionNotExpired(lastUsedSession);
                _logger.Warn("Invalid session detected.", isExpired, lastUsedSession.KeepSignedIn);

                // The session is queued before ClearLastUsedSessionInfo removes it from storage.
                _revocationQueue.Enqueue(lastUsedSession);
                _sessionManagementService.ClearLastUsedSessionInfo();
                LoggedOut?.Invoke();

                if (isExpired)
                {
                    ErrorOccurred?.Invoke(LoginErrors.SessionExpired, null);
                }
            }
            else
            {
                _logger.Info("Existing session detected.");
                _lastSignedInEmail = lastUsedSession.Login;

                if (!string.IsNullOrEmpty(lastUsedSession.Firm))
                {
                    // EndSession clears this domain info again.
                    DataAccess.DataAccess.SetDomainInfo(lastUsedSession.Firm, lastUsedSession.Host);
                }

                // ValidateCurrentActor throws AccessDeniedException or
                // NoCreateDocumentPermissionException here. Those reach the general catch, which
                // raises LoggedOut and rethrows; an AuthorizationException returns false instead.
                await LoadCurrentActorAndLicense(_dataAccessWrapper.GetLoginClient());

                // Set only after the actor and license have loaded, so a failure there never marks
                // the connection authorized.
                _connectionState.IsAuthorized = true;
                LoggedIn?.Invoke(new LoggedInEventArgs(lastUsedSession.IsSessionPaused));

                // Started after the LoggedIn handlers have run. It reads the stored session again
                // to find the expiry.
                StartWatchingCurrentSession();

                _logger.Info("Login successfully finished with existing session.");

                if (lastUsedSession.IsSessionPaused)
                {
                    _logger.Info("Session pause detected.");
                }

                return true;
            }
        }
        catch (AuthorizationException exception)
        {
            _logger.Warn(exception, "Autorization failed for existing session.");
            LoggedOut?.Invoke();
            return false;
        }
        catch (RequestCancelledException exception)
        {
            _logger.Warn(exception, "Cannot login into existing session.");
            LoggedOut?.Invoke();
            return false;
        }
        catch (Exception exception)
        {
            // Unexpected failures are still rethrown after LoggedOut, so the caller sees them.
            _logger.Error(exception, "TryLogInWithExistingSession failed");
            LoggedOut?.Invoke();
            throw;
        }

        // Reached only from the invalid-session branch.
        _connectionState.IsAuthorized = false;
        return false;
    }

    public async Task LogOut()
    {
        // Pending work is finished first, while the token is still valid on the backend.
        await FlushBeforeLogOutAsync().ConfigureAwait(false);

        try
        {
            var loginClient = _dataAccessWrapper.GetLoginClient();
            await loginClient.DeleteCurrentAuthToken().ConfigureAwait(false);
        }
        catch (RequestCancelledException exception) when
            (exception.Reason == RequestCancellationReason.TokenIssues)
        {
            // The backend no longer knows the token, so there is nothing to revoke and nothing is
            // queued.
            _logger.Info("The session token was already gone on the backend at log out.");
        }
        catch (Exception exception)
        {
            _logger.Warn(exception, "Failed to revoke the session token at log out; it is queued for revocation.");
            // Any other failure queues the stored session for later revocation; the local log out
            // continues either way.
            EnqueueCurrentSessionRevocation();
        }

        // Must follow the enqueue above, which reads the stored session that EndSession clears.
        EndSession();
        LoggedOut?.Invoke();
    }

    /// <summary>
    /// Makes no direct backend delete; the token is always queued instead. LoggedOut fires even if
    /// EndSession throws.
    /// </summary>
    public async Task EndSessionByAppAsync()
    {
        await FlushBeforeLogOutAsync().ConfigureAwait(false);

        try
        {
            EnqueueCurrentSessionRevocation();

            EndSession();
        }
        finally
        {
            LoggedOut?.Invoke();
        }
    }

    internal bool ValidateSession(CurrentSession session)
    {
        // Example: an expired session fails whatever its flags. An unexpired session passes if
        // keep-signed-in is set; without it, it passes only within the OS logon session that
        // created it.
        return IsSessionNotExpired(session)
               && (session.KeepSignedIn || IsSessionFromCurrentLogonSession(session));
    }

    /// <summary>
    /// Computes the moment a session ends, given its login moment (UTC).
    /// A session ends at the local midnight that starts the day its lifetime runs out in.
    /// If that midnight does not exist locally, the first valid hour after it is used.
    /// If that moment is not after the login, the plain lifetime end stands.
    /// </summary>
    internal DateTime GetSessionEndUtc(DateTime loginUtc)
    {
        // Example: with a 30-day lifetime, a login at 10:00 UTC in a UTC+2 zone has its plain end
        // at 12:00 local on day 30. The end becomes 00:00 local that day, which is 22:00 UTC on
        // day 29, so the session lasts 29 days 12 hours.
        var plainEndUtc = loginUtc + SessionLifetime;
        var timeZone = _timeProvider.LocalTimeZone;

        var plainEndLocal = TimeZoneInfo.ConvertTimeFromUtc(plainEndUtc, timeZone);
        var endLocal = DateTime.SpecifyKind(plainEndLocal.Date, DateTimeKind.Unspecified);
        // If midnight falls in a spring-forward gap, the time steps forward hour by hour until it
        // is valid, for example from a skipped 00:00 to 01:00.
        while (timeZone.IsInvalidTime(endLocal))
        {
            endLocal = endLocal.AddHours(1);
        }

        var dayEndUtc = TimeZoneInfo.ConvertTimeToUtc(endLocal, timeZone);

        // Example: a 1-hour lifetime from a login at 00:30 local gives a midnight of 00:00 that
        // same day, which is before the login, so the plain end at 01:30 local is used.
        return dayEndUtc > loginUtc ? dayEndUtc : plainEndUtc;
    }

    private static DateTime? GetSessionExpiryUtc(CurrentSession session)
    {
        // Expiry is null when the interval is missing or the login date is not in exactly this
        // format. The date has no offset and is read as UTC.
        if (!session.SessionInterval.HasValue
            || !DateTime.TryParseExact(session.LoginDate, "yyyy'-'MM'-'dd'T'HH':'mm':'ss",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var loginUtc))
        {
            return null;
        }

        // Example: a login date at 08:00:00 with an interval of 3600 expires at 09:00:00 UTC.
        return loginUtc.AddSeconds(session.SessionInterval.Value);
    }

    private bool IsSessionNotExpired(CurrentSession session)
    {
        var expiryUtc = GetSessionExpiryUtc(session);
        var nowUtc = _timeProvider.UtcNow;

        // A missing expiry counts as expired, and so does an expiry equal to now.
        return expiryUtc.HasValue && expiryUtc > nowUtc;
    }

    private bool EndsAtLocalMidnight(DateTime momentUtc)
    {
        var localTime = TimeZoneInfo.ConvertTimeFromUtc(momentUtc, _timeProvider.LocalTimeZone);

        // True when the expiry lands exactly on a local midnight, as the midnight rule produces
        // unless that midnight was shifted to a later valid hour.
        return localTime.TimeOfDay == TimeSpan.Zero;
    }

    /// <summary>
    /// How long the session lasted / will last, in seconds. Bounded by the lifetime and by local midnight.
    /// </summary>
    private int GetSessionDurationSeconds(DateTime loginUtc)
    {
        // WebNative stores the LogonDateTime without ticks
        var logonUtc = loginUtc.AddTicks(-loginUtc.Ticks % TimeSpan.TicksPerSecond);

        // Example: in a UTC zone with a 30-day lifetime, a login at 10:00:00.7 is counted from
        // 10:00:00. The end is midnight of day 30, so the result is 29 days 14 hours, or 2,556,000
        // seconds. This fits easily in an int.
        return (int)(GetSessionEndUtc(logonUtc) - logonUtc).TotalSeconds;
    }

    /// <summary>
    /// The command line may only shorten the session; values outside the allowed range are ignored with a warning.
    /// </summary>
    private TimeSpan ResolveSessionLifetime(TimeSpan? requestedLifetime)
    {
        if (!requestedLifetime.HasValue)
        {
            return MaxSessionLifetime;
        }

        // Zero, negative and longer-than-maximum values are rejected; a value equal to the maximum
        // is accepted.
        if (requestedLifetime <= TimeSpan.Zero || requestedLifetime > MaxSessionLifetime)
        {
            _logger.Warn("The requested session lifetime is outside the allowed range; the default stands.",
                requestedLifetime, MaxSessionLifetime);
            return MaxSessionLifetime;
        }

        _logger.Info("The session lifetime is shortened by the command line.", requestedLifetime);
        return requestedLifetime.Value;
    }

    /// <summary>
    /// Ends the session at the moment it expires while the application keeps running.
    /// Without this, the session would survive until the next launch or the next failed action.
    /// </summary>
    private void StartWatchingCurrentSession()
    {
        // With no stored session, no watch is started.
        var session = _sessionManagementService.GetLastUsedSession();
        if (session != null)
        {
            StartSessionExpiryWatch(session);
        }
    }

    private void StartSessionExpiryWatch(CurrentSession session)
    {
        var expiresAtUtc = GetSessionExpiryUtc(session);
        if (!expiresAtUtc.HasValue)
        {
            return;
        }

        // Announced when the interval exceeds one day or the expiry falls at local midnight.
        // Example: a 3600-second session ending at 15:00 local is not announced; one ending at
        // local midnight is announced at once, because its notice time has already passed.
        var announcesEnding = session.SessionInterval > (int)SessionEndingSoonNotice.TotalSeconds
                              || EndsAtLocalMidnight(expiresAtUtc.Value);

        _logger.Info("Watching the session for its end.", expiresAtUtc, announcesEnding);

        // The new source is created outside the lock and swapped in under it; cancelling the old
        // one makes the previous watch end silently.
        var watchCts = new CancellationTokenSource();
        lock (_expiryWatchLock)
        {
            _expiryWatchCts?.Cancel();
            _expiryWatchCts = watchCts;
        }

        // The async method runs until its first delay and then returns; SessionExpiryWatch exposes
        // the most recent task.
        _expiryWatch = WaitForSessionExpiryAsync(expiresAtUtc.Value, announcesEnding, watchCts);
    }

    private void StopSessionExpiryWatch()
    {
        lock (_expiryWatchLock)
        {
            // Cancelling makes the running watch's delay throw, and the watch then exits without
            // ending the session. Nulling the field leaves a later start nothing to cancel.
            _expiryWatchCts?.Cancel();
            _expiryWatchCts = null;
        }
    }

    /// <summary>
    /// When the backend ends the session, the expiry watch is no longer needed and stands down.
    /// </summary>
    private void OnAuthorizationError(RequestCancellationReason reason)
    {
        // Only token issues and user deactivation stop the watch; any other reason leaves it
        // running.
        if (reason is not (RequestCancellationReason.TokenIssues or RequestCancellationReason.UserDeactivated))
        {
            return;
        }

        _logger.Info("The backend ended the session; standing the expiry watch down.", reason);
        StopSessionExpiryWatch();
    }

    private async Task WaitForSessionExpiryAsync(DateTime expiresAtUtc, bool announcesEnding,
        CancellationTokenSource watchCts)
    {
        var cancellationToken = watchCts.Token;
        try
        {
            if (announcesEnding)
            {
                // The notice is due one day before expiry. If that moment has already passed, for
                // a short session or a late restore, the event fires immediately.
                var noticeAtUtc = expiresAtUtc - SessionEndingSoonNotice;
                if (_timeProvider.UtcNow < noticeAtUtc)
                {
                    await WaitUntilAsync(noticeAtUtc, cancellationToken).ConfigureAwait(false);
                }

                _logger.Info("Session is in its last day.", expiresAtUtc);
                SessionEndingSoon?.Invoke(expiresAtUtc);
            }

            await WaitUntilAsync(expiresAtUtc, cancellationToken).ConfigureAwait(false);

            _logger.Info("Session reached its end while the app was running.", expiresAtUtc);

            // The revocation is queued before EndSession clears the stored session it reads.
            // LoggedOut then SessionExpired follow, the same order as the restore path.
            EnqueueCurrentSessionRevocation();
            EndSession();
            LoggedOut?.Invoke();
            ErrorOccurred?.Invoke(LoginErrors.SessionExpired, null);
        }
        catch (OperationCanceledException)
        {
            // A newer watch replaced this one, or the session was ended. Either way the
            // session no longer needs watching.
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Ending an expired session failed.");
        }
        finally
        {
            lock (_expiryWatchLock)
            {
                // The field is cleared only if it still holds this watch's source, so a newer
                // watch's source is left in place.
                if (ReferenceEquals(_expiryWatchCts, watchCts))
                {
                    _expiryWatchCts = null;
                }
            }

            // The source is removed from the field under the lock before it is disposed, so a
            // later start or stop cannot cancel a disposed source.
            watchCts.Dispose();
        }
    }

    private async Task WaitUntilAsync(DateTime momentUtc, CancellationToken cancellationToken)
    {
        while (true)
        {
            // Recomputed on every pass. Example: with 2.5 hours left, the waits are 1 h, 1 h and
            // 0.5 h, after which the check returns.
            var remaining = momentUtc - _timeProvider.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }

            var wait = remaining < SessionExpiryPollInterval ? remaining : SessionExpiryPollInterval;
            // On cancellation this throws TaskCanceledException, an OperationCanceledException,
            // which the watch catches.
            await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task FlushBeforeLogOutAsync()
    {
        // Session end must not lose work that is still pending or in flight: downloads, exports,
        // pending reads.
        var flushEvent = new LogOutFlushRequestedEvent();
        try
        {
            // Handlers add their tasks to FlushTasks during the synchronous publish. If no task is
            // added, WhenAll completes at once.
            _eventBus.PublishSync(flushEvent);
            // Times out after five seconds measured by _clock, leaving the tasks running. A
            // faulted flush task lands in the general catch. Nothing is rethrown, so log out
            // always proceeds.
            await Task.WhenAll(flushEvent.FlushTasks).WaitAsync(LogOutFlushTimeout, _clock)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.Warn("The session's work did not finish before log out in time; logging out anyway",
                flushEvent.FlushTasks.Count);
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Failed to finish the session's work before log out");
        }
    }

    private void EnqueueCurrentSessionRevocation()
    {
        // The session token outlives the local session: it must be revoked on the backend.
        // It rides the same queue the legacy sessions use.
        var session = _sessionManagementService.GetLastUsedSession();
        // Nothing is queued when no session is stored.
        if (session != null)
        {
            _revocationQueue.Enqueue(session);
        }
    }

    /// <summary>
    /// A session stored by an earlier build is ended, never restored.
    /// The token is queued for revocation, the file is removed,
    /// and the login form is shown. One-way, so the next start never needs this again.
    /// </summary>
    private void EndLegacySession()
    {
        var legacySession = _sessionManagementService.TakeLegacySession();
        // Returns quietly when there is no legacy session.
        if (legacySession == null)
        {
            return;
        }

        _logger.Info("A session stored by an earlier build was found; it is ended, not restored.");

        // The token is queued before the file is deleted.
        _revocationQueue.Enqueue(legacySession);
        _sessionManagementService.DeleteLegacySessionFile();
    }

    private void EndSession()
    {
        // When the watch itself calls this, the cancel hits its own finished delay and clears the
        // field, so its finally block has nothing to reset.
        StopSessionExpiryWatch();
        // Assigned through the property so the analytics identity is reset to None.
        CurrentActor = null;
        License = null;
        _sessionManagementService.ClearLastUsedSessionInfo();
        DataAccess.DataAccess.ClearDomainInfo();
        // Removes the cached Google token whatever the login method, unlike ClearGoogleAuthInfo.
        GoogleAuthService.RemoveCachedTokenInfo();
    }

    private bool IsSessionFromCurrentLogonSession(CurrentSession session)
    {
        return _bootSessionService.IsCurrentLogonSession(session.LogonSessionId);
    }

    /// <summary>
    /// ClearGoogleAuthInfo reads _currentLoginArgs, so it must run before the args are nulled.
    /// </summary>
    private void ClearAuthInfo()
    {
        ClearGoogleAuthInfo();
        _firmInfoService.PossibleFirms = null;
        _currentLoginArgs = null;
    }

    private void ClearGoogleAuthInfo()
    {
        if (_currentLoginArgs?.UseGoogleAuth == true)
        {
            GoogleAuthService.RemoveCachedTokenInfo();
        }
    }

    private string GetLoginEmail()
    {
        if (_currentLoginArgs?.GoogleIdToken != null)
        {
            // ReadJwtToken only parses the token without validating it; a malformed token throws,
            // and a missing email claim yields null.
            var tokenHandler = new JwtSecurityTokenHandler();
            var jwtToken = tokenHandler.ReadJwtToken(_currentLoginArgs?.GoogleIdToken);
            var emailClaim = jwtToken.Claims.FirstOrDefault(c => string.Equals(c.Type, "email"));

            return emailClaim?.Value;
        }

        return _currentLoginArgs?.Mail;
    }

    private void UpdateCurrentSession(LoginArgs loginArgs, AuthenticationResult loginResult)
    {
        // Stores the new session and its tokens from the login result; the stored session later
        // drives restore and the expiry watch.
        var firmSubDomain = loginResult.UserProfile.FirmDomain;
        var host = loginResult.Host;
        var email = loginArgs.Mail;
        var sessionDuration = loginArgs.SessionDuration;
        var loginMoment = _timeProvider.UtcNow;
        bool keepSignedIn;

        if (loginArgs.UseGoogleAuth)
        {
            // For a Google login, the email comes from the returned profile rather than from the
            // args.
            email = loginResult.UserProfile.Email;

            // The JWT tokens expire after 30 days.
            sessionDuration = (int)TimeSpan.FromDays(30).TotalSeconds;
            // Parsed with the current culture. If parsing fails, the 30-day default stands;
            // otherwise the duration is the token's remaining life from the login moment.
            if (DateTime.TryParse(loginResult.TokenExpirationDate, out var tokenExpirationDate))
            {
                sessionDuration = (int)(tokenExpirationDate - loginMoment).TotalSeconds;
            }
        }

        if (email == null)
        {
            // Throws before anything is stored, so no half-written session remains.
            throw new InvalidOperationException("Email address was not retrieved.");
        }

        _lastSignedInEmail = email;

        // The app caps the server's session interval: the session ends at the local midnight
        // before its lifetime runs out.
        keepSignedIn = loginArgs.KeepSignedIn;
        // Example: a server duration of 90 days is cut to the app's value of about 29.6 days,
        // while a Google token expiring in 10 days keeps its 10 days.
        sessionDuration = Math.Min(sessionDuration, GetSessionDurationSeconds(loginMoment));

        _logger.Info("Logged in", email, firmSubDomain, host, sessionDuration);

        if (keepSignedIn)
        {
            _logger.Info("Keep me signed in chosen: the session survives a restart", sessionDuration);
        }

        _firmInfoService.SaveNewFirmLoginInfo(loginResult.UserProfile.FirmId, loginMoment);

        // The same loginMoment feeds the capped duration and the stored session.
        _sessionManagementService.SetCurrentSession(firmSubDomain, host, email, sessionDuration, loginMoment, keepSignedIn);

        _sessionManagementService.UpdateCurrentSessionAuthInfo(loginResult.RefreshToken, loginResult.AuthTokenId,
            loginResult.AccessToken);
    }

    private async Task LoadCurrentActorAndLicense(ILoginClient loginClient)
    {
        var currentActor = await loginClient.GetCurrentActor();
        // Throws before the actor is assigned, so a rejected actor never becomes current.
        ValidateCurrentActor(currentActor);

        // Zero ids are only logged; the login still proceeds.
        if (currentActor.UserId == 0 || currentActor.FirmId == 0)
        {
            _logger.Warn("Current actor came without the user or firm id",
                currentActor.Id, currentActor.UserId, currentActor.FirmId);
        }

        CurrentActor = currentActor;
        // Loaded after the actor is set; if this call fails, the actor stays set.
        License = await loginClient.GetCurrentLicense();
    }

    private CurrentSession GetStoredSession()
    {
        return _sessionManagementService.GetLastUsedSession();
    }

    private void ValidateCurrentActor(CurrentActor currentActor)
    {
        // Client actors are refused whatever the casing of the type.
        if (currentActor.ActorType.ToLower() == "client")
        {
            throw new AccessDeniedException($"Actor type '{currentActor.ActorType}' is not allowed.");
        }

        // Checked only after the client check has passed, so a client actor reports the access
        // error first.
        if (!currentActor.CanCreateDocument)
        {
            throw new NoCreateDocumentPermissionException(
                $"Actor '{currentActor.Id}' has no permissions to create documents.");
        }
    }
}
