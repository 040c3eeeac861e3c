using IxraRia.Analytics;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Core.Domain.Exceptions;
using IxraRia.DataAccess.Exceptions;
using IxraRia.Domain.ApiArgs;
using TwoFaType = IxraRia.Application.ApplicationState.TwoFaType;

namespace IxraRia.Application.Services;

/// <summary>
/// The sign-in itself: the server call with the current login args, and its outcomes – the session, a second
/// factor to enter, a firm to choose, or the error.
/// </summary>
internal partial class LoginService
{
    private readonly SemaphoreSlim _logInLock = new(1, 1);

    /// <returns><see langword="true"/> when the user is signed in or a second factor is asked for.</returns>
    private async Task<bool> LogIn()
    {
        await _logInLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return await LogInOnce().ConfigureAwait(false);
        }
        finally
        {
            _logInLock.Release();
        }
    }

    private async Task<bool> LogInOnce()
    {
        var loginArgs = _currentLoginArgs ?? throw new InvalidOperationException(NoLoginArgsError);
        var after2Fa = loginArgs.TwoFaCode != null;
        var fingerprint = _deviceFingerprintService.GetFingerprint();

        try
        {
            loginArgs.SetFingerprint(fingerprint);
            if (loginArgs.UseGoogleAuth && string.IsNullOrEmpty(loginArgs.GoogleIdToken))
            {
                loginArgs.SetGoogleIdToken(await GoogleAuthService.GetIdTokenAsync().ConfigureAwait(false));
            }

            if (loginArgs.SessionDuration <= 0)
            {
                loginArgs.SetSessionDuration((int)SessionLifetime.TotalSeconds);
            }

            _logger.Info("Logging in", loginArgs.UseGoogleAuth, after2Fa, loginArgs.FirmId, loginArgs.KeepSignedIn);

            var loginClient = _dataAccessWrapper.GetLoginClient();
            var loginResult = await loginClient.LogIn(loginArgs).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(loginResult.UserProfile.FirmDomain))
            {
                DataAccess.DataAccess.SetDomainInfo(loginResult.UserProfile.FirmDomain, loginResult.Host);
            }

            UpdateCurrentSession(loginArgs, loginResult);

            try
            {
                await LoadCurrentActorAndLicense(loginClient).ConfigureAwait(false);
            }
            catch
            {
                // A session the app refuses (or could not complete) must not stay stored.
                EnqueueCurrentSessionRevocation();
                _revocationQueue.ProcessInBackground();
                EndSession();
                throw;
            }

            _connectionState.IsAuthorized = true;
            ApplicationAnalytics.Service?.LogLoginAction(_lastSignedInEmail, after2Fa, loginArgs.UseGoogleAuth, true, fingerprint);
            ClearAuthInfo();

            LoggedIn?.Invoke(new LoggedInEventArgs());
            StartWatchingCurrentSession();

            _logger.Info("Login successfully finished.");
            return true;
        }
        catch (TwoFaRequiredException exception)
        {
            if (exception.FirmId.HasValue)
            {
                loginArgs.FirmId ??= exception.FirmId;
                if (!string.IsNullOrEmpty(exception.FirmMail))
                {
                    _firmInfoService.AddFirmMailInfo(new FirmMailInfo(exception.FirmId.Value, exception.FirmMail));
                }
            }

            var twoFaType = exception.AuthType == Core.Domain.Exceptions.TwoFaType.Email ? TwoFaType.Email : TwoFaType.App;
            _logger.Info("Second factor required", twoFaType, exception.IsSms2FaEnabled, loginArgs.FirmId);
            TwoFaRequired?.Invoke(twoFaType, exception.IsSms2FaEnabled);
            return true;
        }
        catch (MultipleFirmsException exception)
        {
            _logger.Info("The user belongs to several firms; a firm is to be chosen.", exception.AvailableFirms?.Count);
            _firmInfoService.PossibleFirms = exception.AvailableFirms;
            FirmSelectionRequired?.Invoke();
            return false;
        }
        catch (Exception exception)
        {
            var error = ToLoginError(exception, loginArgs.UseGoogleAuth);
            _logger.Warn(exception, "Login failed", error);
            ApplicationAnalytics.Service?.LogLoginAction(GetLoginEmail(), after2Fa, loginArgs.UseGoogleAuth, false, fingerprint);

            // A wrong code of the second factor keeps the login args, so the code can be entered again.
            if (!IsSecondFactorError(error))
            {
                ClearAuthInfo();
            }

            ErrorOccurred?.Invoke(error, exception.Message);
            return false;
        }
    }

    private LoginErrors ToLoginError(Exception exception, bool useGoogleAuth)
    {
        switch (exception)
        {
            case AuthorizationException authorizationException:
                return authorizationException.AuthErrorCode switch
                {
                    AuthorizationErrorCodes.WrongUserNameOrPassword => useGoogleAuth ? LoginErrors.InvalidCredentialsGoogle : LoginErrors.InvalidCredentials,
                    AuthorizationErrorCodes.TwoFaInvalidCode => LoginErrors.TwoFaInvalidCode,
                    AuthorizationErrorCodes.TwoFaCodeExpired => LoginErrors.TwoFaExpiredCode,
                    AuthorizationErrorCodes.TwoFaSmsCodeRequestLimitReached => LoginErrors.TwoFaSmsCodeRequestLimitReached,
                    AuthorizationErrorCodes.TwoFaEmailCodeRequestLimitReached => LoginErrors.TwoFaEmailCodeRequestLimitReached,
                    AuthorizationErrorCodes.UserBlocked => LoginErrors.UserBlocked,
                    AuthorizationErrorCodes.UserDeactivated or AuthorizationErrorCodes.AccountDeactivated => LoginErrors.UserDeactivated,
                    AuthorizationErrorCodes.TooManyLoginAttempts => LoginErrors.TooManyLoginAttempts,
                    AuthorizationErrorCodes.TwoFaEmailCurrentCodeAttemptsExhausted => LoginErrors.TwoFaEmailCurrentCodeAttemptsExhausted,
                    AuthorizationErrorCodes.TwoFaSmsCurrentCodeAttemptsExhausted => LoginErrors.TwoFaSmsCurrentCodeAttemptsExhausted,
                    AuthorizationErrorCodes.TwoFaAllOtpExhausted => LoginErrors.TwoFaAllOtpExhausted,
                    AuthorizationErrorCodes.TwoFaMaxRetryAttemptsForCurrent2FaMethod => LoginErrors.TwoFaMaxRetryAttemptsForCurrent2FaMethod,
                    AuthorizationErrorCodes.ClientVersionBlocked => LoginErrors.ClientVersionBlocked,
                    _ => LoginErrors.Unexpected,
                };
            case RequestCancelledException requestCancelledException:
                return requestCancelledException.Reason switch
                {
                    RequestCancellationReason.InvalidCredentials => useGoogleAuth ? LoginErrors.InvalidCredentialsGoogle : LoginErrors.InvalidCredentials,
                    RequestCancellationReason.UserDeactivated => LoginErrors.UserDeactivated,
                    RequestCancellationReason.ServerOffline => LoginErrors.ServerOffline,
                    _ => LoginErrors.Unexpected,
                };
            case ServerOfflineException:
                return LoginErrors.ServerOffline;
            case WrongDomainException:
                return LoginErrors.WrongDomainErrorCode;
            case AccessDeniedException:
                return LoginErrors.ManagerAccountExpected;
            case NoCreateDocumentPermissionException:
                return LoginErrors.NoCreateDocumentPermission;
            default:
                _logger.Error(exception, "Unexpected login failure");
                return LoginErrors.Unexpected;
        }
    }

    private static bool IsSecondFactorError(LoginErrors error)
    {
        return error is LoginErrors.TwoFaInvalidCode
            or LoginErrors.TwoFaExpiredCode
            or LoginErrors.TwoFaEmailCurrentCodeAttemptsExhausted
            or LoginErrors.TwoFaSmsCurrentCodeAttemptsExhausted
            or LoginErrors.TwoFaMaxRetryAttemptsForCurrent2FaMethod;
    }
}
