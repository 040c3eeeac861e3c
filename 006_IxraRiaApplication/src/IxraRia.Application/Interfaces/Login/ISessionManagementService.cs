/*
 * Manages stored session state: the last used session, a legacy session that can be taken and
 * whose file can be deleted, current auth tokens, session creation parameters, authorization info,
 * and the paused-session expiry in UTC.
 */
using static IxraRia.Application.ApplicationContext;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Application.Interfaces;

public interface ISessionManagementService
{
    CurrentSession GetLastUsedSession();
    CurrentSession TakeLegacySession();
    void DeleteLegacySessionFile();
    void ClearLastUsedSessionInfo();
    void UpdateCurrentSessionAuthInfo(string refreshToken, string authTokenId, string accessToken);
    void SetCurrentSession(string firm, string host, string login, int sessionInterval, DateTime loginTime, bool keepSignedIn);
    IAuthorizationInfo? GetAuthorizationInfo();
    void SetSessionPaused(DateTime expiresAtUtc);
    void ClearSessionPaused();
}
