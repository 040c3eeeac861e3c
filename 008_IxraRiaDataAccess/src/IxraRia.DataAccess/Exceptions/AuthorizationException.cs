/*
 * An exception that carries an authorization failure's raw response, error code, optional reason,
 * message and failure context. Its Message is composed by a static helper before the base
 * constructor runs, and ToString puts the code, message and response ahead of the standard
 * exception text.
 */
using IxraRia.Common.Extensions;

namespace IxraRia.DataAccess.Exceptions;

public class AuthorizationException : Exception
{
    internal const string DefaultMessage = "Authorization error";

    /// <summary>
    /// The message has to come from a static call because base(...) runs before the constructor
    /// body assigns any property.
    /// </summary>
    public AuthorizationException(string response, AuthorizationErrorCodes authErrorCode, string? reason = null, string? authErrorMessage = null,
        AuthorizationFailureContext? failureContext = null) :
        base(BuildMessage(authErrorCode, reason, failureContext))
    {
        Response = response;
        AuthErrorCode = authErrorCode;
        Reason = reason;
        AuthErrorMessage = authErrorMessage;
        FailureContext = failureContext;
    }

    public string Response { get; }

    public AuthorizationErrorCodes AuthErrorCode { get; }

    public string? AuthErrorMessage { get; }

    public string? Reason { get; }

    public AuthorizationFailureContext? FailureContext { get; }

    public override string ToString()
    {
        // Each value goes through ToLoggedVar on its own line, and base.ToString() then adds the
        // type, message and stack trace.
        return $"{AuthErrorCode.ToLoggedVar(nameof(AuthErrorCode))}\n{AuthErrorMessage.ToLoggedVar(nameof(AuthErrorMessage))}\n{Response.ToLoggedVar(nameof(Response))}\n{base.ToString()}";
    }

    // The reason is shown only when no error code is set; the HTTP status is appended when known.
    private static string BuildMessage(AuthorizationErrorCodes authErrorCode, string? reason, AuthorizationFailureContext? failureContext)
    {
        var code = authErrorCode is AuthorizationErrorCodes.Unknown && reason is not null
            ? $"'{reason}'"
            : authErrorCode.ToString();

        var status = failureContext?.StatusCode is { } statusCode
            ? $", HTTP {(int)statusCode}"
            : string.Empty;

        // Example: Unknown with reason "expired" and status 401 gives "Authorization error:
        // 'expired', HTTP 401". Any other code with no context gives "Authorization error: "
        // followed by the enum name.
        return $"{DefaultMessage}: {code}{status}";
    }
}
