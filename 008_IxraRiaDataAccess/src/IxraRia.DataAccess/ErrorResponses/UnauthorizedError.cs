/*
 * Turns an authorization error body into an AuthorizationErrorCodes value. Response deserializes
 * the body, whose error object may sit under either "error" or "errors", and its Error property
 * picks one of the two. GetErrorCode then looks up the general reason in a fixed table. If the
 * reason is not listed, it scans the message text instead.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;
using IxraRia.DataAccess.ErrorResponses.BaseData;
using IxraRia.DataAccess.Exceptions;

namespace IxraRia.DataAccess.ErrorResponses;

internal static class UnauthorizedError {
    /// <summary>
    /// Example: the reason "bad_auth" with the message "Invalid_Password" is not in the table, so
    /// the case-insensitive message scan returns WrongUserNameOrPassword. The reason "need_code"
    /// returns TwoFaNeedCode whatever the message says.
    /// </summary>
    public static AuthorizationErrorCodes GetErrorCode(this ResponseError<ResponseGeneralError> responseError) {
        var errorCode = GetExactErrorCode(responseError.General.Reason);
        // The message scan runs only when the reason gave Unknown, and a null message fails both
        // Contains checks.
        if (errorCode == AuthorizationErrorCodes.Unknown
            && (responseError.General.Message?.Contains("invalid_password", StringComparison.OrdinalIgnoreCase) == true
                || responseError.General.Message?.Contains("invalid_login", StringComparison.OrdinalIgnoreCase) == true)) {
            return AuthorizationErrorCodes.WrongUserNameOrPassword;
        }

        return errorCode;
    }

    private static AuthorizationErrorCodes GetExactErrorCode(string errorReason) {
        // Match is exact and case-sensitive. Both "token_not_valid" and "invalid_token" map to
        // InvalidToken, and any unlisted reason gives Unknown.
        return errorReason switch {
            "login_error" => AuthorizationErrorCodes.WrongUserNameOrPassword,
            "need_code" => AuthorizationErrorCodes.TwoFaNeedCode,
            "invalid_code" => AuthorizationErrorCodes.TwoFaInvalidCode,
            "need_email_code" => AuthorizationErrorCodes.TwoFaNeedEmailCode,
            "token_expired" => AuthorizationErrorCodes.AccessTokenExpired,
            "token_not_found" => AuthorizationErrorCodes.TokenNotFound,
            "token_not_valid" => AuthorizationErrorCodes.InvalidToken,
            "invalid_token" => AuthorizationErrorCodes.InvalidToken,
            "multiple_firms_error" => AuthorizationErrorCodes.ExternalAuthMultipleFirms,
            "code_expired" => AuthorizationErrorCodes.TwoFaCodeExpired,
            "user_blocked" => AuthorizationErrorCodes.TwoFaMaxRetryAttemptsForCurrent2FaMethod,
            "max_attempts" => AuthorizationErrorCodes.TwoFaEmailCurrentCodeAttemptsExhausted,
            "sms_code_attempts_exhausted" => AuthorizationErrorCodes.TwoFaSmsCurrentCodeAttemptsExhausted,
            "all_otp_exhausted" => AuthorizationErrorCodes.TwoFaAllOtpExhausted,
            "deactivated_account" => AuthorizationErrorCodes.AccountDeactivated,
            "client_version_blocked" => AuthorizationErrorCodes.ClientVersionBlocked,
            _ => AuthorizationErrorCodes.Unknown,
        };
    }

    public class Response : BaseJsonServerObject<Response> {
        /// <summary>
        /// Server error body; the error object arrives either under <c>error</c>
        /// or under <c>errors</c>.
        /// </summary>
        [JsonProperty("error")]
        public ResponseError<ResponseGeneralError> Error1 { get; init; } = null!;

        [JsonProperty("errors")]
        public ResponseError<ResponseGeneralError> Error2 { get; init; } = null!;

        /// <summary>
        /// Prefers the "error" object and falls back to "errors" only when "error" is absent or
        /// null.
        /// </summary>
        public ResponseError<ResponseGeneralError> Error => Error1 ?? Error2;

        /// <summary>
        /// Nullable, so a body without this flag stays distinguishable from one that sends false.
        /// </summary>
        [JsonProperty("sms_2fa_enabled")]
        public bool? IsSms2FAEnabled { get; init; }

        [JsonProperty("firm_id")]
        public long? FirmId { get; init; }

        [JsonProperty("support_email")]
        public string? FirmMail { get; set; }
    }
}
