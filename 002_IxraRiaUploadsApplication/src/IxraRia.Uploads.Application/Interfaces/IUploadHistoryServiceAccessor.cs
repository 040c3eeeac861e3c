using System.Diagnostics.CodeAnalysis;

namespace IxraRia.Uploads.Application.Interfaces;

/// <summary>
/// Callers must check TryGetCurrent's result first; only true guarantees the out service is
/// non-null.
/// </summary>
public interface IUploadHistoryServiceAccessor
{
    /// <summary>
    /// Returns the current client-facing upload history service from the active session.
    /// </summary>
    bool TryGetCurrent([NotNullWhen(true)] out IUploadHistoryService? uploadHistoryService);
}
