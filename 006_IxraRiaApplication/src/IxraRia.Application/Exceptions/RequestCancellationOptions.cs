/*
 * Reasons a request can be cancelled; IDataAccessWrapper's AuthorizationError event reports one of
 * these.
 */
namespace IxraRia.Application.Exceptions;

public enum RequestCancellationReason
{
    InvalidCredentials,
    ExpiredRequest,
    TokenIssues,
    SessionPaused,
    ServerOffline,
    UserDeactivated,
    Unknown,
}
