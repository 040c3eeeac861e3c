/*
 * Enumerates authorization failures, from wrong credentials and token errors through two-factor
 * code limits to blocked users, accounts or client versions. Unknown comes first and is the
 * default value.
 */
namespace IxraRia.DataAccess.Exceptions;

public enum AuthorizationErrorCodes
{
	Unknown,
	WrongUserNameOrPassword,
	TwoFaNeedCode,
	TwoFaInvalidCode,
	TwoFaNeedEmailCode,
	AccessTokenExpired,
	TokenNotFound,
	InvalidToken,
	ExternalAuthMultipleFirms,
	UserDeactivated,
	TooManyLoginAttempts,
	TwoFaEmailCodeRequestLimitReached,
	TwoFaSmsCodeRequestLimitReached,
	TwoFaCodeExpired,
	UserBlocked,
	TwoFaEmailCurrentCodeAttemptsExhausted,
	TwoFaSmsCurrentCodeAttemptsExhausted,
	TwoFaAllOtpExhausted,
	TwoFaMaxRetryAttemptsForCurrent2FaMethod,
	AccountDeactivated,
	ClientVersionBlocked
}
