namespace IxraRia.Application.Interfaces;

/// <summary>
/// Provides the identifier of the current Windows logon session.
/// </summary>
internal interface ILogonSessionIdProvider
{
    /// <summary>
    /// Nullable, so callers must handle a missing logon session id.
    /// </summary>
    string? GetLogonSessionId();
}
