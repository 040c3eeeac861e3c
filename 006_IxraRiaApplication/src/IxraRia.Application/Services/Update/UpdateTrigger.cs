namespace IxraRia.Application.Services.Update;

/// <summary>
/// Distinguishes user-requested vs background-triggered update flows so background
/// triggers can never silently terminate a paused session.
/// </summary>
public enum UpdateTrigger
{
    /// <summary>Explicit user action (Update tile click). Confirmation + ForceSessionLogout path.</summary>
    UserRequested,

    /// <summary>Background trigger (PausedUpdateMonitor, login). Must gate on paused session.</summary>
    Automatic
}
