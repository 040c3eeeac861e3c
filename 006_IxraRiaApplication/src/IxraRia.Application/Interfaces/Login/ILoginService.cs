using IxraRia.Application.ApplicationState;
using IxraRia.Application.Services;
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;

namespace IxraRia.Application.Interfaces;

/// <summary>
/// Implements IUserInfo, so the service itself can be passed wherever user info is expected.
/// </summary>
public interface ILoginService : IUserInfo
{
    event Action<LoggedInEventArgs> LoggedIn;
    event Action<TwoFaType, bool> TwoFaRequired;
    event Action LoggedOut;
    event Action<DateTime> SessionEndingSoon;
    event Action<LoginErrors, string> ErrorOccurred;
    event Action FirmSelectionRequired;
    string UserFullName { get; }
    string FirmOwnerName { get; }
    string LoginEmail { get; }
    string LastSignedInEmail { get; }
    long? LoginFirmId { get; }

    /// <summary>
    /// Performs login operation with the provided credentials.
    /// </summary>
    /// <param name="loginArgs">Login credentials and parameters.</param>
    /// <returns>True if login succeeded or 2FA is required; false on error or when multiple firms require selection.</returns>
    /// <exception cref="System.ArgumentNullException">Thrown when loginArgs is null.</exception>
    Task<bool> LogIn(LoginArgs loginArgs);

    /// <summary>
    /// Attempts to restore previously stored authentication and log in the user without re-entering credentials.
    /// </summary>
    /// <returns>True if user is logged in successfully; false otherwise.</returns>
    /// <exception cref="System.Exception">Propagates unexpected exceptions while handling authorization errors of connectivity issues.</exception>
    Task<bool> TryLogInWithExistingSession();

    Task<TwoFaCodeRequestResult> RequestSmsCode();

    Task<TwoFaCodeRequestResult> RequestEmailCode();

    Task LogOut();

    Task EndSessionByAppAsync();

    /// <summary>
    /// Next step after LogIn returned true because two-factor authentication is required.
    /// </summary>
    Task<bool> ContinueLoginWith2FaCode(TwoFaCode code);

    /// <summary>
    /// Next step after LogIn returned false because several firms require a selection.
    /// </summary>
    Task<bool> ContinueLoginWithFirmId(long firmId);
}
