using IxraRia.Application.Interfaces;

namespace IxraRia.Application.Services;

internal sealed class BootSessionService(ILogonSessionIdProvider logonSessionIdProvider) : IBootSessionService
{
    private readonly Lazy<string?> _currentLogonSessionId = new(logonSessionIdProvider.GetLogonSessionId);

    public string? GetCurrentLogonSessionId() => _currentLogonSessionId.Value;

    /// <summary>
    /// A session remembered without an identifier, or on a platform that has none, is never taken as the current one.
    /// </summary>
    public bool IsCurrentLogonSession(string? logonSessionId)
    {
        var current = GetCurrentLogonSessionId();
        return !string.IsNullOrEmpty(logonSessionId)
               && !string.IsNullOrEmpty(current)
               && string.Equals(logonSessionId, current, StringComparison.Ordinal);
    }
}
