/*
 * Login failure codes, raised through ILoginService.ErrorOccurred together with a string. They
 * cover two-factor problems, credentials, account state, server availability, permissions, session
 * expiry and blocked client versions.
 */
namespace IxraRia.Application.Services;

public enum LoginErrors
{
    TwoFaInvalidCode,
    TwoFaExpiredCode,
    WrongDomainErrorCode,
    TwoFaSmsCodeRequestLimitReached,
    TwoFaEmailCodeRequestLimitReached,
    UserBlocked,
    InvalidCredentials,
    InvalidCredentialsGoogle,
    ServerOffline,
    UserDeactivated,
    TooManyLoginAttempts,
    ManagerAccountExpected,
    NoCreateDocumentPermission,
    Unexpected,
    TwoFaEmailCurrentCodeAttemptsExhausted,
    TwoFaSmsCurrentCodeAttemptsExhausted,
    TwoFaAllOtpExhausted,
    TwoFaMaxRetryAttemptsForCurrent2FaMethod,
    SessionExpired,
    ClientVersionBlocked,
}
