/*
 * Parses the failure body of a two-factor code request: an optional general error plus the time
 * from which another code may be requested. The body's reason is then mapped to an authorization
 * error code.
 */
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using IxraRia.DataAccess.Api.APIBase;
using IxraRia.DataAccess.Exceptions;

namespace IxraRia.DataAccess.ErrorResponses;

internal class RequestTwoFaCodeError : BaseJsonServerObject<RequestTwoFaCodeError> {
    [JsonProperty("errors")]
    public ErrorGroups? Errors { get; set; }

    [JsonProperty("otp_resend_available_at")]
    public DateTimeOffset? OtpResendAvailableAt { get; set; }

    /// <summary>
    /// Any exception thrown while parsing is caught and reported as false with a null result, so
    /// callers can probe any body without a try block.
    /// </summary>
    public static bool TryParse(string json, [NotNullWhen(true)] out RequestTwoFaCodeError? error) {
        try {
            error = FromJson(json);
            return true;
        }
        catch {
            error = null;
            return false;
        }
    }

    public class ErrorGroups {
        [JsonProperty("general")]
        public GeneralError? General { get; set; }
    }

    public class GeneralError {
        [JsonProperty("message")]
        public string? Message { get; set; }

        [JsonProperty("reason")]
        public string? Reason { get; set; }

        /// <summary>
        /// Only "max_attempts" and "max_count_sms_codes" get specific codes, and a null or unlisted
        /// reason gives Unknown. UnauthorizedError maps "max_attempts" to a different code for its
        /// own error bodies.
        /// </summary>
        public AuthorizationErrorCodes ReasonType => Reason switch {
            "max_attempts" => AuthorizationErrorCodes.TwoFaEmailCodeRequestLimitReached,
            "max_count_sms_codes" => AuthorizationErrorCodes.TwoFaSmsCodeRequestLimitReached,
            _ => AuthorizationErrorCodes.Unknown
        };
    }
}
