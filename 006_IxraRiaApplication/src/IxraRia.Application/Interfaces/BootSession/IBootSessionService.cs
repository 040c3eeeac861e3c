namespace IxraRia.Application.Interfaces;

/// <summary>
/// Resolves whether a previously remembered login belongs to the current Windows boot/logon session.
/// This prevents automatic login after normal Windows restart while preserving "Keep me signed in"
/// behavior inside the same logon session.
/// </summary>
public interface IBootSessionService
{
    /// <summary>
    /// Nullable result; IsCurrentLogonSession also accepts null, so a missing id can be passed
    /// straight back.
    /// </summary>
    string? GetCurrentLogonSessionId();

    bool IsCurrentLogonSession(string? logonSessionId);
}
