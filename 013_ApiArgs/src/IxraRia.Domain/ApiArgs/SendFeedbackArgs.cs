namespace IxraRia.Domain.ApiArgs;

/// <summary>
/// Represents request to send feedback.
/// </summary>
public sealed class SendFeedbackArgs
{
    /// <summary>
    /// Gets the email.
    /// </summary>
    public required string Email { get; init; }

    /// <summary>
    /// Gets the message.
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// Gets the application version info.
    /// </summary>
    public required string AppVersionInfo { get; init; }

    /// <summary>
    /// Gets the operating system version info.
    /// </summary>
    public required string OsInfo { get; init; }

    /// <summary>
    /// Gets the operating system type.
    /// </summary>
    public required string OsType { get; init; }

    /// <summary>
    /// Gets the logs attachment.
    /// </summary>
    public required byte[] LogsAttachment { get; set; }

    /// <summary>
    /// Gets the information about report attachment.
    /// </summary>
    public required byte[] ReportInfoAttachment { get; init; }

    /// <summary>
    /// Gets the event logs attachment.
    /// </summary>
    public byte[] EventLogsAttachment { get; init; }

    /// <summary>
    /// Gets the install logs attachment.
    /// </summary>
    public byte[] InstallLogsAttachment { get; init; }
}
