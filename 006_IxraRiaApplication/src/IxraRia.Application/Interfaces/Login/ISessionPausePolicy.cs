namespace IxraRia.Application.Interfaces;

/// <summary>
/// Shared policy for paused-session constants so the mini-window and session-management
/// code read the timeout from a single source instead of drifting duplicate constants.
/// Kept internal because no external callers need it — it is an implementation detail
/// of the session pause pipeline.
/// </summary>
internal interface ISessionPausePolicy
{
    /// <summary>
    /// Duration after which a paused session is considered expired and terminated.
    /// Used by the mini-window for the hard-countdown display and by session management
    /// for the tray tooltip.
    /// </summary>
    TimeSpan PausedSessionLogoutTimeout { get; }
}
