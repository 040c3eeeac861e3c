using System.Diagnostics.CodeAnalysis;
using IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;

namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Optional node identity recovery for one account tree. A null result keeps a
/// record as a fresh node; a non-null result preserves this device's local
/// identity token. Implementations must be cancellation-free; callers decide
/// policy when a backing read fails.
/// </summary>
public interface INodeIdentityRecovery
{
    /// <summary>
    /// Keyed by cloud id plus kind, so a document and a directory with the same number resolve
    /// separately. identity is non-null only on true.
    /// </summary>
    public bool TryGetIdentity(
        long cloudId,
        bool isDocument,
        [NotNullWhen(returnValue: true)] out NodeIdentity? identity);
}
