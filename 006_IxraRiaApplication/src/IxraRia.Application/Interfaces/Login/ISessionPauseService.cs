using IxraRia.Application.ApplicationState;

namespace IxraRia.Application.Interfaces;

/// <summary>
/// Public API for paused-session lifecycle.
/// Session status is reported via events and existing LoggedOut channel (description text).
/// </summary>
public interface ISessionPauseService
{
    /// <summary>
    /// Pause status is reported through these events and LoggedOut, not through a property.
    /// </summary>
    event Action SessionPaused;
    event Action SessionResumed;

    /// <summary>
    /// Returns whether the session was resumed.
    /// </summary>
    Task<bool> ResumeSessionAsync();

    /// <summary>
    /// Terminates a paused session by stopping services and raising LoggedOut with PausedSessionTerminated.
    /// Called when the paused session logout timer expires.
    /// </summary>
    Task TerminatePausedSession();

    Task<bool> CheckSessionPausedAsync();
    Task<bool> TryProcessPausedSessionLogOut();
    void RestorePauseAfterLogin();
}
