namespace IxraRia.Presentation.ViewModels.TwoFa;

/// <summary>
/// Normalized reason why TwoFA magic-link authentication is blocked in the UI.
/// </summary>
public enum TwoFABlockedReason
{
    /// <summary>
    /// None, the zero value, means authentication is not blocked.
    /// </summary>
    None,
    CurrentCodeAttemptsExhausted,
    TooManyFailedAttempts,
    AllOtpExhausted
}
