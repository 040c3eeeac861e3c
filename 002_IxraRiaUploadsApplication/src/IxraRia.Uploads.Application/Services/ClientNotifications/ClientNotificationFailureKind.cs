namespace IxraRia.Uploads.Application.Services.ClientNotifications;

/// <summary>
/// How a fire-and-forget client notification ended, judged by the server's answer or HTTP reason.
/// </summary>
internal enum ClientNotificationFailureKind
{
    /// <summary>
    /// The server or a gateway in front of it went briefly unavailable or silent mid-request.
    /// </summary>
    Transient,

    /// <summary>
    /// The server refused the request because of what it carries.
    /// </summary>
    Rejected,

    /// <summary>
    /// The answer is an error reason the client does not know.
    /// </summary>
    Unexpected
}
