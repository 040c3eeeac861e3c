using System.Diagnostics.CodeAnalysis;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;

/// <summary>
/// Recovers a node's identity, the local surrogate and the path it was recorded at, from
/// the snapshot <see cref="TreeRebuildIdentityCapture"/> salvages when a tree file fails
/// its integrity check and is rebuilt from empty.
/// </summary>
/// <remarks>
/// The snapshot is read once, on first use, and indexed by the node's cloud identity, so
/// every later lookup is answered from memory.
/// </remarks>
public sealed class NodeIdentityRecoveryService : INodeIdentityRecovery
{
    private readonly ITreeIdentitySnapshotStore _snapshotStore;
    private readonly object _lock = new();
    /// <summary>
    /// Null until the first lookup. After that it is never null and never reloaded, even if the
    /// snapshot file changes.
    /// </summary>
    private Dictionary<(long CloudId, bool IsDocument), NodeIdentity>? _identitiesByCloudNode;

    public NodeIdentityRecoveryService(ITreeIdentitySnapshotStore snapshotStore)
    {
        ArgumentNullException.ThrowIfNull(snapshotStore);

        _snapshotStore = snapshotStore;
    }

    public bool TryGetIdentity(long cloudId, bool isDocument, [NotNullWhen(true)] out NodeIdentity? identity) =>
        EnsureLoaded().TryGetValue((cloudId, isDocument), out identity);

    private Dictionary<(long CloudId, bool IsDocument), NodeIdentity> EnsureLoaded()
    {
        // Every lookup takes the lock, so concurrent first lookups load the snapshot only once.
        lock (_lock)
        {
            if (_identitiesByCloudNode is not null)
            {
                return _identitiesByCloudNode;
            }

            // Assigned before loading, so a missing, rejected or throwing snapshot leaves an empty
            // index that later lookups reuse without retrying.
            _identitiesByCloudNode = [];
            TreeIdentitySnapshot? snapshot = _snapshotStore.TryLoad();
            if (snapshot is not null)
            {
                foreach (NodeIdentity identity in snapshot.Nodes)
                {
                    // Nodes without a cloud id can never be found by this lookup, so they are left
                    // out.
                    if (identity.CloudId is { } cloudId)
                    {
                        // A document and a directory may in principle share a CloudId, so
                        // the kind is part of the key. A tree holding two nodes for one
                        // key would already be corrupt; the last one read wins here.
                        _identitiesByCloudNode[(cloudId, identity.IsDocument)] = identity;
                    }
                }
            }

            return _identitiesByCloudNode;
        }
    }
}
