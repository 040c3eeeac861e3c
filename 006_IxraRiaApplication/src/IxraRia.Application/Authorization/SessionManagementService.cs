/*
 * Keeps the last used session in memory, loading it lazily from ApplicationContext, and writes
 * changes back through ApplicationContext's session store. Every public operation holds
 * _sessionLock, and GetLastUsedSessionUnsafe serves code already inside it. SetCurrentSession only
 * replaces the in-memory session; it reaches storage when UpdateCurrentSessionAuthInfo adds
 * tokens, clears stored sessions and saves this one. The explicit interface members forward to the
 * public methods.
 */
using static IxraRia.Application.ApplicationContext;
using IxraRia.Application.Interfaces;
using IxraRia.DataAccess.Api;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Application.Authorization;

internal sealed class SessionManagementService(IBootSessionService bootSessionService) : ISessionManagementService
{
    /// <summary>
    /// Quoted separators keep '-', 'T' and ':' literal, giving a four-digit year, month, day and
    /// 24-hour time to seconds with no fraction or offset.
    /// </summary>
    internal const string SessionDateFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss";

    private readonly IBootSessionService _bootSessionService = bootSessionService;
    private readonly object _sessionLock = new();

    private CurrentSession? _lastUsedSession;
    private AccessToken? _accessToken;
    /// <summary>
    /// Each read goes through GetLastUsedSession, so it takes the lock and may load the session.
    /// </summary>
    private string? AuthTokenId => GetLastUsedSession()?.AuthTokenId;
    private string? RefreshToken => GetLastUsedSession()?.RefreshToken;


    public CurrentSession? GetLastUsedSession()
    {
        lock (_sessionLock)
        {
            // While ApplicationContext returns null, ??= retries the load on every call; once a
            // session is cached it is reused until cleared or replaced.
            _lastUsedSession ??= ApplicationContext.GetCurrentSession();
            return _lastUsedSession;
        }
    }

    public CurrentSession? TakeLegacySession()
    {
        lock (_sessionLock)
        {
            return ApplicationContext.TakeLegacySession();
        }
    }

    public void DeleteLegacySessionFile()
    {
        lock (_sessionLock)
        {
            ApplicationContext.DeleteLegacySessionFile();
        }
    }

    public IAuthorizationInfo? GetAuthorizationInfo()
    {
        lock (_sessionLock)
        {
            var session = GetLastUsedSessionUnsafe();
            if (session is null)
                return null;

            // A session without all three token fields yields null, the same as having no session
            // at all.
            if (session.AccessToken is null ||
                session.AuthTokenId is null ||
                session.RefreshToken is null)
                return null;

            return new AuthorizationInfo(
                new AccessToken(session.AccessToken),
                session.AuthTokenId,
                session.RefreshToken,
                session.Firm);
        }
    }

    public void SetCurrentSession(string firm, string host, string login, int sessionInterval, DateTime loginTime, bool keepSignedIn)
    {
        lock (_sessionLock)
        {
            // Pairs the session with the current logon session id from the boot session service;
            // tokens stay unset until UpdateCurrentSessionAuthInfo.
            var session = new CurrentSession(firm, host, login)
            {
                SessionInterval = sessionInterval,
                LoginDate = loginTime.ToString(SessionDateFormat),
                LogonSessionId = _bootSessionService.GetCurrentLogonSessionId(),
                KeepSignedIn = keepSignedIn,
            };

            _lastUsedSession = session;
        }
    }

    public void UpdateCurrentSessionAuthInfo(string refreshToken, string authTokenId, string accessToken)
    {
        lock (_sessionLock)
        {
            var session = GetLastUsedSessionUnsafe();
            // Tokens can only be attached to an existing session, so calling this before
            // SetCurrentSession or after clearing fails unless storage holds a session.
            if (session is null)
                throw new InvalidOperationException("Cannot find current session");

            session.AccessToken = accessToken;
            session.RefreshToken = refreshToken;
            session.AuthTokenId = authTokenId;

            _accessToken = new AccessToken(session.AccessToken);

            // Clearing before UpdateSession leaves this session as the only stored one; the
            // reverse order would wipe it before Save.
            ApplicationContext.ClearSessions();
            ApplicationContext.UpdateSession(session);
            ApplicationContext.Save();
        }
    }

    public void ClearLastUsedSessionInfo()
    {
        lock (_sessionLock)
        {
            ApplicationContext.ClearSessions();
            ApplicationContext.Save();

            // Dropping the cache makes the next read reload through
            // ApplicationContext.GetCurrentSession.
            _lastUsedSession = null;
            _accessToken = null;
        }
    }

    public void SetSessionPaused(DateTime expiresAtUtc)
    {
        lock (_sessionLock)
        {
            var session = GetLastUsedSessionUnsafe();
            // No session means nothing to pause, so this returns quietly rather than throwing as
            // UpdateCurrentSessionAuthInfo does.
            if (session is null)
                return;

            session.IsSessionPaused = true;
            // The time is formatted without an offset marker, so the stored text does not record
            // that it is UTC.
            session.SessionPauseExpiresAt = expiresAtUtc.ToString(SessionDateFormat);

            ApplicationContext.UpdateSession(session);
            ApplicationContext.Save();
        }
    }

    public void ClearSessionPaused()
    {
        lock (_sessionLock)
        {
            var session = GetLastUsedSessionUnsafe();
            if (session is null)
                return;

            session.IsSessionPaused = false;
            session.SessionPauseExpiresAt = null;

            ApplicationContext.UpdateSession(session);
            ApplicationContext.Save();
        }
    }

    CurrentSession? ISessionManagementService.GetLastUsedSession()
        => GetLastUsedSession();

    CurrentSession? ISessionManagementService.TakeLegacySession()
        => TakeLegacySession();

    void ISessionManagementService.DeleteLegacySessionFile()
        => DeleteLegacySessionFile();

    void ISessionManagementService.ClearLastUsedSessionInfo()
        => ClearLastUsedSessionInfo();

    void ISessionManagementService.UpdateCurrentSessionAuthInfo(
        string refreshToken,
        string authTokenId,
        string accessToken)
        => UpdateCurrentSessionAuthInfo(refreshToken, authTokenId, accessToken);

    void ISessionManagementService.SetCurrentSession(
        string firm,
        string host,
        string login,
        int sessionInterval,
        DateTime loginTime,
        bool keepSignedIn)
        => SetCurrentSession(firm, host, login, sessionInterval, loginTime, keepSignedIn);

    IAuthorizationInfo? ISessionManagementService.GetAuthorizationInfo()
        => GetAuthorizationInfo();

    void ISessionManagementService.SetSessionPaused(DateTime expiresAtUtc)
        => SetSessionPaused(expiresAtUtc);

    void ISessionManagementService.ClearSessionPaused()
        => ClearSessionPaused();

    private CurrentSession? GetLastUsedSessionUnsafe()
    {
        _lastUsedSession ??= ApplicationContext.GetCurrentSession();
        return _lastUsedSession;
    }
}
